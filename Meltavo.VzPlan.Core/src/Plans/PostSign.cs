/*
 * Holds a single entry on a post. SignRef holds either a catalogue sign number or one of the fixed
 * "special:" strings for items that are not signs, such as comments, covers, flashers, vehicles
 * and barrier blocks. Optional text and the covered and existing flags are stored with it.
 */
namespace Meltavo.VzPlan.Core.Plans;

/// <summary>
/// An empty SignRef is neither a catalogue number nor a special item.
/// </summary>
public sealed class PostSign
{
    /// <summary>Free-text entry instead of a sign.</summary>
    public const string CommentRef = "special:comment";

    /// <summary>Covered sign.</summary>
    public const string CoverRef = "special:cover";

    /// <summary>Veiled sign.</summary>
    public const string VeilRef = "special:veil";

    /// <summary>Warning flasher.</summary>
    public const string FlasherRef = "special:flasher";

    /// <summary>Site container.</summary>
    public const string ContainerRef = "special:container";

    /// <summary>Tower crane for the overview map.</summary>
    public const string TowerCraneRef = "special:tower-crane";

    /// <summary>Mobile crane for the overview map.</summary>
    public const string MobileCraneRef = "special:mobile-crane";

    /// <summary>Truck for the overview map.</summary>
    public const string TruckRef = "special:truck";

    /// <summary>Three yellow road barriers as a block.</summary>
    public const string BarrierYellowRef = "special:barrier-yellow3";

    /// <summary>Five red road barriers as a block.</summary>
    public const string BarrierRedRef = "special:barrier-red5";

    /// <summary>
    /// Sign number from the catalogue - or one of the <c>…Ref</c> constants above.
    /// </summary>
    public string SignRef { get; set; } = "";

    /// <summary>Free text of the sign.</summary>
    public string? Text { get; set; }

    /// <summary>The sign is covered.</summary>
    public bool Covered { get; set; }

    /// <summary>The sign already stands on site.</summary>
    public bool Existing { get; set; }

    /// <summary>Not saved.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsComment => SignRef == CommentRef;
}
