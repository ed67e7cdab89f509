/*
 * Holds an optional source IP override and raises OnOverrideSrcUpdated only when an assignment
 * changes the value, comparing strings by content.
 */
using System;

namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string? _overrideSrcIp;
    public event Action? OnOverrideSrcUpdated;

    public string? OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            var oldValue = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != oldValue)
                OnOverrideSrcUpdated?.Invoke();
        }
    }
}
