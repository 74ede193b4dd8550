/*
 * Holds the product's fixed UI copy (title, primary categories, section titles and section body
 * texts) and maps each section title to the menu category that shows it. SectionBelongsToCategory
 * and TryGetSectionCategory answer lookups against that map; the first also has extra rules for
 * Edit Objects and colon-prefixed titles. Validate checks the copy against required and banned
 * phrases and returns every failure as a message instead of throwing. All string comparisons are
 * ordinal, so case and exact spelling matter.
 */
using System.Collections.Generic;

public static class ProductUiCopyContract
{
    /// <summary>
    /// Validate rejects this title if it contains either of the two banned spellings checked at the
    /// end of that method.
    /// </summary>
    public const string MenuTitle = "4D Shapes";
    public const string MainMenuPanelTitle = "Main Menu";

    /// <summary>
    /// Validate requires both of these names here. The section map below also uses a third
    /// category, "Edit Objects", so membership queries are not limited to this array.
    /// </summary>
    public static readonly string[] PrimaryCategories =
    {
        "Shapes",
        "Settings"
    };

    /// <summary>
    /// These titles are exact, case-sensitive keys of SectionCategories. A title of the form "X: Y"
    /// also matches category X through the prefix rule in SectionBelongsToCategory.
    /// </summary>
    public const string SectionPolytopes = "Polytopes";
    public const string SectionTesseractShells = "Tesseract Shells";
    public const string SectionRegularStars = "Stellated / Star Polychora";
    public const string SectionPrismaticFamilies = "Prismatic Families";
    public const string SectionAdvancedGeometry = "Advanced Geometry";
    public const string SectionHoneycomb = "Honeycomb Windows / Slices";
    public const string SectionImplicit = "Implicit Slice Studio";
    public const string SectionCurvedSolids = "Curved Solids";
    public const string SectionContinuousToroidal = "Continuous / Toroidal";
    public const string SectionCurvedExotic = "Curved / Exotic";
    public const string SectionImportedGeometry = "Imported Geometry";
    public const string SectionStarterShapes = "Starter Shapes";
    public const string SectionAppearanceChannels = "Appearance: Channels";
    public const string SectionEdgeEffects = "Edge FX Picker";
    public const string SectionAppearanceColors = "Appearance: Colors";
    public const string SectionSurfaceTextures = "Surface Textures";
    public const string SectionAppearanceScene = "Menu Appearance";
    public const string SectionMotionDetail = "Motion & Detail";
    public const string SectionAutomation = "Automation";
    public const string SectionFavorites = "Favorites";
    public const string SectionWorkspace = "Workspace";
    public const string SectionCreatorExport = "Creator Export";
    public const string SectionEditObjectsSelection = "Edit Objects: Selection";
    public const string SectionGuidedTour = "Guided Tour";
    public const string SectionAdvanced = "Advanced";
    public const string SectionControls = "Controls";
    public const string SectionDevLicense = "Licensing";
    public const string SectionDiagnostics = "Diagnostics";

    /// <summary>
    /// Validate looks for fixed phrases inside these bodies, so rewording can break validation.
    /// Dropping "exact named" from this text, for example, adds one error, and adding one of the
    /// three rejected identifiers adds another.
    /// </summary>
    public const string FiniteCoxeterBody = "Unified finite-matrix route: exact named families, bounded generic finite matrices, or invalid. Presets include A4/B4/F4/H4/D4, disconnected products, and regular stars.";
    public const string HoneycombBody = "Exact bounded local neighborhoods for tesseractic, 16-cell, and 24-cell lattices. Origin, anisotropic extents, focus mode, and local slices are solved from the same bounded chunk; this is not infinite global honeycomb solving.";
    public const string ImplicitBody = "Real 4D field evaluation with fixed-W mesh extraction. Resolution, slice W, thickness, CSG blend, and quaternion fractal controls change extracted mesh output; this is not a live full-scene raymarch viewport.";
    public const string ProceduralBody = "Arbitrary-capable constructors cover point-set convex hulls, halfspaces, generator zonotopes, sweep/tube paths, mesh prism/cone/suspension, and imported custom mesh sources within supported inputs.";
    public const string AutomationBody = "Per-object clips target the selected object by default. Add catalog parameter IDs such as transform.scale, edges.thickness, vertices.size, or visual.colorCycleSpeed; future-only parameters are rejected.";
    public const string FavoritesBody = "Favorites save the selected shape setup, selected-object automation clips, and pinned Environment Recall layouts to local app storage. Restore Shape cycles saved shape presets back into the room; Apply Automation applies the next saved clip to the currently selected object.";
    /// <summary>
    /// This body carries nine required phrases, more than any other text here, so its wording is
    /// the most constrained.
    /// </summary>
    public const string ControlsBody = "Controls default automatically: keyboard and mouse on desktop, controllers on Quest/Oculus/VR. Bluetooth keyboards stay available through the same key bindings where the platform reports them. The panel reports the current screen, selected shape, and active bindings. Desktop includes a visual keyboard map laid out as QWERTY: hover a key for its role and remap conflict guidance, pick a negative/positive key to remap a 4D plane, or Reset to Default Bindings to restore shipped controls. Use Device Default clears the override; remap fields accept a plane name or index and Unity KeyCode names.";
    public const string CreatorExportBody = "Exports render transparent PNG stills or PNG sequences with transparent background and without overlay UI; Object Automation clips render across the full automation timeline. Interchange exports write real OBJ/MTL, STL, PLY, FBX ASCII, glTF/GLB, USDA/USDZ, SVG, VTK/VTP, CSV/JSON, binary NPZ, binary MAT, Python/NumPy, MATLAB, and Wolfram files from the selected shape. Alembic, HDF5, MP4, and WebM require native/package integrations and are reported honestly instead of faked.";
    public const string LicenseBody = "Shipped scope is signed-token storefront-aware gating with direct device activation when a real activation server is configured. Native Quest/Meta PC/Steam entitlement APIs are not claimed by this build; native storefront entitlement is not integrated or claimed.";
    public const string DiagnosticsBody = "Report Bug writes a local JSON report with breadcrumbs, device/runtime metadata, and recent logs, then submits it to the configured 4D Shapes support backend only when a real destination is configured. Open or copy the reports folder path to retrieve files. Native Steam/Meta bug reporting is not claimed unless a real store integration is implemented.";

    /// <summary>
    /// The only phrase this text must keep is ".obj".
    /// </summary>
    public const string CustomImportBody = "Imported custom geometry supports .json, .csv, and .obj sources. OBJ imports can rebuild as adjustable 4D prisms, cones, or suspensions from the same source mesh.";

    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so "polytopes" is not found. Starter Shapes
    /// maps to Settings, not Shapes.
    /// </summary>
    private static readonly Dictionary<string, string> SectionCategories = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        { SectionPolytopes, "Shapes" },
        { SectionTesseractShells, "Shapes" },
        { SectionRegularStars, "Shapes" },
        { SectionPrismaticFamilies, "Shapes" },
        { SectionAdvancedGeometry, "Shapes" },
        { SectionHoneycomb, "Shapes" },
        { SectionImplicit, "Shapes" },
        { SectionCurvedSolids, "Shapes" },
        { SectionContinuousToroidal, "Shapes" },
        { SectionCurvedExotic, "Shapes" },
        { SectionImportedGeometry, "Shapes" },
        { SectionStarterShapes, "Settings" },
        { SectionEditObjectsSelection, "Edit Objects" },
        { SectionEdgeEffects, "Edit Objects" },
        { SectionAppearanceChannels, "Edit Objects" },
        { SectionAppearanceColors, "Edit Objects" },
        { SectionSurfaceTextures, "Edit Objects" },
        { SectionAppearanceScene, "Settings" },
        { SectionMotionDetail, "Edit Objects" },
        { SectionAutomation, "Edit Objects" },
        { SectionFavorites, "Edit Objects" },
        { SectionWorkspace, "Settings" },
        { SectionGuidedTour, "Settings" },
        { SectionAdvanced, "Settings" },
        { SectionCreatorExport, "Settings" },
        { SectionControls, "Settings" },
        { SectionDevLicense, "Settings" },
        { SectionDiagnostics, "Settings" }
    };

    public static bool SectionBelongsToCategory(string sectionTitle, string categoryTitle)
    {
        // Null, empty or whitespace-only arguments never belong to any category.
        if (string.IsNullOrWhiteSpace(sectionTitle) || string.IsNullOrWhiteSpace(categoryTitle))
        {
            return false;
        }

        // These four sections are accepted for Edit Objects before any other rule. All four are
        // also mapped to Edit Objects below, so this only changes the result if those map entries
        // are edited.
        if (string.Equals(categoryTitle, "Edit Objects", System.StringComparison.Ordinal))
        {
            if (string.Equals(sectionTitle, SectionAppearanceChannels, System.StringComparison.Ordinal)
                || string.Equals(sectionTitle, SectionAppearanceColors, System.StringComparison.Ordinal)
                || string.Equals(sectionTitle, SectionSurfaceTextures, System.StringComparison.Ordinal)
                || string.Equals(sectionTitle, SectionMotionDetail, System.StringComparison.Ordinal))
            {
                return true;
            }
        }
        // Prefix rule: "Edit Objects: Selection" matches "Edit Objects", and "Appearance: Colors"
        // matches "Appearance", even though the map never lists Appearance as a category.
        if (sectionTitle.StartsWith(categoryTitle + ":", System.StringComparison.Ordinal))
        {
            return true;
        }

        // The map is the last check: ("Polytopes", "Shapes") is true, while ("Starter Shapes",
        // "Shapes") is false because that section maps to Settings and has no "Shapes:" prefix.
        string mappedCategory;
        return SectionCategories.TryGetValue(sectionTitle, out mappedCategory)
            && string.Equals(mappedCategory, categoryTitle, System.StringComparison.Ordinal);
    }

    public static bool TryGetSectionCategory(string sectionTitle, out string categoryTitle)
    {
        // The title must be non-null, because Dictionary.TryGetValue throws ArgumentNullException
        // on a null key. Unlike SectionBelongsToCategory, there is no prefix or Edit Objects rule
        // here, only the map.
        if (SectionCategories.TryGetValue(sectionTitle, out categoryTitle))
        {
            return true;
        }

        // On a miss, callers get null, never an empty string.
        categoryTitle = null;
        return false;
    }

    public static bool Validate(out string[] errors)
    {
        // Checks never stop early. Each failing check adds one message, so errors lists every
        // problem at once and is an empty array, not null, when all checks pass.
        var messages = new List<string>();
        RequireEquals(messages, MenuTitle, MenuTitle, "Visible product title");
        RequireEquals(messages, MainMenuPanelTitle, MainMenuPanelTitle, "Main menu panel title");
        // Categories are checked against PrimaryCategories and sections against the keys of
        // SectionCategories; the two lists are checked independently.
        RequireCategory(messages, "Shapes");
        RequireCategory(messages, "Settings");
        // Only these thirteen sections must be mapped. Titles such as Curved Solids or Starter
        // Shapes are mapped but not required here, so deleting their entries would not fail
        // validation.
        RequireMappedSection(messages, SectionPolytopes);
        RequireMappedSection(messages, SectionTesseractShells);
        RequireMappedSection(messages, SectionRegularStars);
        RequireMappedSection(messages, SectionHoneycomb);
        RequireMappedSection(messages, SectionImplicit);
        RequireMappedSection(messages, SectionAdvancedGeometry);
        RequireMappedSection(messages, SectionAutomation);
        RequireMappedSection(messages, SectionFavorites);
        RequireMappedSection(messages, SectionEdgeEffects);
        RequireMappedSection(messages, SectionCreatorExport);
        RequireMappedSection(messages, SectionControls);
        RequireMappedSection(messages, SectionDevLicense);
        RequireMappedSection(messages, SectionDiagnostics);
        // Required phrases are exact, case-sensitive substrings of the body text, so "Exact Named"
        // would not satisfy "exact named".
        RequireContains(messages, FiniteCoxeterBody, "exact named");
        RequireContains(messages, FiniteCoxeterBody, "bounded generic finite");
        RequireContains(messages, FiniteCoxeterBody, "invalid");
        RequireContains(messages, HoneycombBody, "Exact bounded local");
        RequireContains(messages, HoneycombBody, "not infinite global");
        RequireContains(messages, ImplicitBody, "fixed-W mesh extraction");
        RequireContains(messages, ImplicitBody, "not a live full-scene raymarch");
        RequireContains(messages, ProceduralBody, "point-set convex hulls");
        RequireContains(messages, ProceduralBody, "imported custom mesh sources");
        RequireContains(messages, AutomationBody, "Per-object clips");
        RequireContains(messages, AutomationBody, "future-only parameters are rejected");
        RequireContains(messages, FavoritesBody, "selected shape setup");
        RequireContains(messages, FavoritesBody, "selected-object automation clips");
        RequireContains(messages, FavoritesBody, "Environment Recall");
        RequireContains(messages, ControlsBody, "keyboard and mouse on desktop");
        RequireContains(messages, ControlsBody, "controllers on Quest/Oculus/VR");
        RequireContains(messages, ControlsBody, "current screen");
        RequireContains(messages, ControlsBody, "selected shape");
        RequireContains(messages, ControlsBody, "visual keyboard map");
        RequireContains(messages, ControlsBody, "QWERTY");
        RequireContains(messages, ControlsBody, "hover a key");
        RequireContains(messages, ControlsBody, "Reset to Default Bindings");
        RequireContains(messages, ControlsBody, "KeyCode");
        RequireContains(messages, CreatorExportBody, "transparent PNG");
        RequireContains(messages, CreatorExportBody, "without overlay UI");
        RequireContains(messages, CreatorExportBody, "full automation timeline");
        RequireContains(messages, LicenseBody, "direct device activation");
        RequireContains(messages, LicenseBody, "Native Quest/Meta PC/Steam entitlement APIs are not claimed");
        RequireContains(messages, DiagnosticsBody, "local JSON report");
        RequireContains(messages, DiagnosticsBody, "copy the reports folder path");
        RequireContains(messages, DiagnosticsBody, "only when a real destination is configured");
        RequireContains(messages, CustomImportBody, ".obj");
        // These are substring matches, so any longer identifier that contains one of these names
        // is rejected too.
        RejectContains(messages, FiniteCoxeterBody, "CoxeterWythoffCustom");
        RejectContains(messages, FiniteCoxeterBody, "GeneralChainPreview");
        RejectContains(messages, FiniteCoxeterBody, "GeneralBranchPreview");
        // Two spellings are listed because RejectContains is case-sensitive; an all-caps spelling,
        // for example, would not be caught.
        RejectContains(messages, MenuTitle, "MineMex");
        RejectContains(messages, MenuTitle, "Minemex");
        errors = messages.ToArray();
        // Returns true exactly when no check added a message.
        return errors.Length == 0;
    }

    private static void RequireEquals(List<string> errors, string value, string expected, string label)
    {
        // Ordinal equality. A mismatch adds a message of the form "<label> must be '<expected>'.".
        if (!string.Equals(value, expected, System.StringComparison.Ordinal))
        {
            errors.Add(label + " must be '" + expected + "'.");
        }
    }

    private static void RequireCategory(List<string> errors, string category)
    {
        // A linear scan of the primary categories; a match returns before any message is added.
        for (int i = 0; i < PrimaryCategories.Length; i++)
        {
            if (string.Equals(PrimaryCategories[i], category, System.StringComparison.Ordinal))
            {
                return;
            }
        }
        errors.Add("Missing primary category: " + category);
    }

    private static void RequireMappedSection(List<string> errors, string section)
    {
        // Only the presence of the key is checked, not which category it maps to.
        if (!SectionCategories.ContainsKey(section))
        {
            errors.Add("Missing product section mapping: " + section);
        }
    }

    private static void RequireContains(List<string> errors, string value, string required)
    {
        // A null or empty text counts as missing the phrase, so it always produces an error.
        if (string.IsNullOrEmpty(value) || value.IndexOf(required, System.StringComparison.Ordinal) < 0)
        {
            errors.Add("Product UI copy must contain '" + required + "'.");
        }
    }

    private static void RejectContains(List<string> errors, string value, string banned)
    {
        // A null or empty text passes, because it cannot contain the banned phrase.
        if (!string.IsNullOrEmpty(value) && value.IndexOf(banned, System.StringComparison.Ordinal) >= 0)
        {
            errors.Add("Product UI copy must not expose '" + banned + "'.");
        }
    }
}
