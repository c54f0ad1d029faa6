using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// Scalable named icons. Each is one Path.Data mini-syntax string in a shared 24x24 coordinate space,
    /// looked up case-insensitively by name.
    /// </summary>
    public static class VectorIcons
    {
        // Circle reticle with four cardinal ticks and a centre dot.
        private const string Crosshair = "M 12,4 A 8,8 0 1 1 11.99,4 Z M 12,0.8 L 12,7 M 12,17 L 12,23.2 M 0.8,12 L 7,12 M 17,12 L 23.2,12 M 12,10.6 A 1.4,1.4 0 1 1 11.99,10.6 Z";
        // Three rounded shells on a base plate.
        private const string Ammo = "M 3,17.6 L 3,8.4 A 2.6,2.6 0 0 1 8.2,8.4 L 8.2,17.6 Z M 9.4,17.6 L 9.4,8.4 A 2.6,2.6 0 0 1 14.6,8.4 L 14.6,17.6 Z M 15.8,17.6 L 15.8,8.4 A 2.6,2.6 0 0 1 21,8.4 L 21,17.6 Z M 2,19 L 22,19 L 22,21.6 L 2,21.6 Z";
        // Hull with superstructure and mast.
        private const string Ship = "M 2.5,14.5 L 21.5,14.5 L 18.5,20 L 5.5,20 Z M 7.5,14.5 L 7.5,11 L 15.5,11 L 15.5,14.5 M 10,11 L 10,7.5 L 12.5,7.5 L 12.5,11";
        // Hull with turret and gun, track line and three wheels.
        private const string Tank = "M 5.0,8.2 L 8.0,8.2 L 8.0,8.9 L 11.8,8.9 L 12.8,9.2 L 23.0,9.2 L 23.0,10.3 L 13.4,10.3 L 14.3,11.7 L 17.2,11.7 L 18.2,13.8 L 18.2,17.4 L 1.6,17.4 L 1.6,13.8 L 2.6,11.7 L 4.4,11.7 L 5.0,8.9 Z M 1.6,14.8 L 18.2,14.8 M 4.8,16.1 A 1.1,1.1 0 1 1 4.79,16.1 Z M 9.7,16.1 A 1.1,1.1 0 1 1 9.69,16.1 Z M 14.6,16.1 A 1.1,1.1 0 1 1 14.59,16.1 Z";

        private static readonly Dictionary<string, string> Shapes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "crosshair", Crosshair },
            { "ammo", Ammo },
            { "ship", Ship },
            { "tank", Tank }
        };

        // Icons drawn as strokes rather than fills.
        private static readonly HashSet<string> Stroked =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "crosshair", "ammo", "ship", "tank" };

        /// <summary>Returns the Path.Data mini-syntax string for a named icon, or null when the name is unknown.</summary>
        public static string Find(string name)
        {
            string geometry;
            return (!string.IsNullOrWhiteSpace(name) && Shapes.TryGetValue(name.Trim(), out geometry)) ? geometry : null;
        }

        /// <summary>True for icons drawn as strokes.</summary>
        public static bool IsStroked(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && Stroked.Contains(name.Trim());
        }
    }
}
