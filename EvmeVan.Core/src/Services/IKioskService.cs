/*
 * Exposes a kiosk flag, a toggle for it, and an OnChanged event.
 */
namespace EvmeVan.Core.Services;

public interface IKioskService
{
    bool IsActive { get; }
    void Toggle();
    event Action? OnChanged;
}
