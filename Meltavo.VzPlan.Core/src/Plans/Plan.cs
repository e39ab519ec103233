/*
 * Defines the saved plan document. A plan is serialized whole to JSON and stored in one row, with
 * its posts, distance notes, barrier tapes and arrows as nested lists.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Meltavo.VzPlan.Core.Plans;

public sealed class Plan
{
    /// <summary>
    /// The schema the writer leaves behind; also the number it writes into
    /// <see cref="SchemaVersion"/>.
    /// </summary>
    public const int CurrentSchemaVersion = 5;

    /// <summary>
    /// New plans get the current schema number, and a loaded plan takes the number from its JSON
    /// when present.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string RegionKey { get; set; } = "";
    /// <summary>Free notes on the plan: what it is for, where it lies, what is special about it.</summary>
    public string? Description { get; set; }
    /// <summary>
    /// Both stamps start at creation time, and PlanRepository.Save overwrites ModifiedAt on every
    /// save.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset ModifiedAt { get; set; } = DateTimeOffset.Now;
    public List<SignPost> Posts { get; set; } = [];
    public List<DistanceAnnotation> Distances { get; set; } = [];
    public List<BarrierTape> Barriers { get; set; } = [];
    public List<ArrowMark> Arrows { get; set; } = [];
}
