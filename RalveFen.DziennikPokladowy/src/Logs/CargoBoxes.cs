/*
 * Cargo box group given as box size in SCU and box count.
 */
namespace RalveFen.DziennikPokladowy.Logs;

public sealed record CargoBoxes( decimal SizeScu, decimal Count );
