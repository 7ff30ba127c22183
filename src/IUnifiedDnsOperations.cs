/*
 * DNS maintenance seam that checks health, probes and applies servers, and restores.
 */
namespace PrilaVia {
    interface IUnifiedDnsOperations{bool Healthy();bool HasRecovery { get; }MaintenanceResult Restore();string CannotApply();string[] Cached();long Probe(string server);MaintenanceResult Apply(string[] servers);void Remember(string[] servers);}
}
