namespace HamCommandCenter.Modules;

/// <summary>
/// Stands in for the host program's reason for activating a module.
/// </summary>
public enum ActivationReason
{
    Opened,
}
