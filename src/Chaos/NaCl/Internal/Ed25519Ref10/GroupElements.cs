/*
 * Coordinate holders for Edwards-curve points in the forms the ref10 group arithmetic uses.
 */
namespace Chaos.NaCl.Internal.Ed25519Ref10 {
struct GroupElementCached{public FieldElement YplusX,YminusX,Z,T2d;}
struct GroupElementP1P1{public FieldElement X,Y,Z,T;}
struct GroupElementP2{public FieldElement X,Y,Z;}
struct GroupElementP3{public FieldElement X,Y,Z,T;}
}
