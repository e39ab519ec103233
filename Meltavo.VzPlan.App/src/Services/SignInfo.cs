using System.Text.Json;
using Meltavo.VzPlan.Core.Catalog;

namespace Meltavo.VzPlan.App.Services;

/// <summary>Ein Schild für den Schilderkatalog.</summary>
public sealed record SignInfo(string SignRef, string Code, string Title, double AspectRatio, bool IsCustom);
