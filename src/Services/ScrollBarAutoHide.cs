/*
 * Stores the auto-hide choice and publishes it as an application resource, 0.0 when enabled and
 * 1.0 otherwise. Reapply pushes the stored choice again, and a failure is logged rather than
 * thrown.
 */
using System;
using System.Windows;

namespace Calvomex.ModManager.Services;

public static class ScrollBarAutoHide
{
    private const string ResourceKey = "CalvomexScrollBarRestOpacity";

    public static bool Enabled { get; private set; }

    public static void Apply(bool enabled)
    {
        Enabled = enabled;
        try
        {
            if (Application.Current != null)
                Application.Current.Resources[ResourceKey] = enabled ? 0.0 : 1.0;
        }
        catch (Exception ex)
        {
            Logger.Error("Scrollbar auto-hide failed", ex);
        }
    }

    public static void Reapply() => Apply(Enabled);
}
