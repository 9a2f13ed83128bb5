/*
 * Kinds of recorded cargo operation, from opening a terminal to orders.
 */
namespace RalveFen.Core.GameRecording;

public enum GameCargoOperation
{
  TerminalOpened,
  InventoryRequested,
  CargoTransfer,
  FreightElevator,
  Order,
}
