namespace Chaos.NaCl.Internal.Ed25519Ref10 {
/// <summary>
/// One field element of the point forms beside it, held as ten limbs.
/// </summary>
struct FieldElement{internal int x0,x1,x2,x3,x4,x5,x6,x7,x8,x9;}
}
