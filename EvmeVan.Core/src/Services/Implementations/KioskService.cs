/*
 * Keeps one in-memory kiosk-mode flag; Toggle flips it and then raises OnChanged so subscribers
 * can read the new IsActive.
 */
namespace EvmeVan.Core.Services.Implementations;

/// <inheritdoc cref="IKioskService" />
public class KioskService : IKioskService
{
    private bool _isActive;

    /// <inheritdoc />
    public bool IsActive => _isActive;

    /// <inheritdoc />
    public event Action? OnChanged;

    /// <inheritdoc />
    public void Toggle()
    {
        _isActive = !_isActive;
        OnChanged?.Invoke();
    }
}
