namespace MiriTo.Core.Licensing;

/// <summary>
/// The licence editions, in ascending order: FeatureGate compares them, so Solo stays below Server
/// and Server below Datacenter. Solo is the default (0), the free edition that needs no key.
/// </summary>
public enum Edition
{
    Solo,
    Server,
    Datacenter,
}
