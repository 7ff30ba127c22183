/*
 * Classifies where a block sits, from this PC outward to the server.
 */
namespace PrilaVia {
    enum BlockPlace { None=0,ThisPc,LocalRouter,Beyond,Unknown,Server }
}
