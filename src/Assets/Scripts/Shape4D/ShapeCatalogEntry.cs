/*
 * Describes one shape for catalog display: its type, name, category, summary, truth status and a
 * badge list that outside code can read but not alter.
 */
using System;
using UnityEngine;

namespace Shape4D
{
    // Display/classification metadata for world authoring, defaults, and tooling UI.
    // ShapeModel4D remains the source of truth for topology, geometry behavior, and spin mappings.
    public sealed class ShapeCatalogEntry
    {
        public readonly Shape4DType shape;
        public readonly string displayName;
        public readonly ShapeCatalogCategory category;
        public readonly string summary;
        public readonly ShapeCatalogTruthStatus4D truthStatus;
        private readonly string[] badgeValues;

        /// <summary>
        /// Returns a new copy on each call, so callers can edit the result without touching the
        /// entry; keep the copy when reading it repeatedly.
        /// </summary>
        public string[] badges
        {
            get
            {
                return (string[])badgeValues.Clone();
            }
        }

        /// <summary>
        /// Defaults truthStatus to RUNTIME.
        /// </summary>
        public ShapeCatalogEntry(Shape4DType shape, string displayName, ShapeCatalogCategory category, string summary, params string[] badges)
            : this(shape, displayName, category, summary, ShapeCatalogTruthStatus4D.RUNTIME, badges)
        {
        }

        public ShapeCatalogEntry(Shape4DType shape, string displayName, ShapeCatalogCategory category, string summary, ShapeCatalogTruthStatus4D truthStatus, params string[] badges)
        {
            this.shape = shape;
            this.displayName = displayName;
            this.category = category;
            this.summary = summary;
            this.truthStatus = truthStatus;
            // Null or empty badges map to Array.Empty; otherwise the caller's array is copied, so
            // later edits to that array don't reach the entry.
            this.badgeValues = badges != null && badges.Length > 0 ? (string[])badges.Clone() : Array.Empty<string>();
        }
    }
}
