/*
 * One received frame: its id, whether it is extended, its data bytes and its time.
 */
namespace ZalroDor.Can;

public sealed record CanFrame(uint Id, bool IsExtended, byte[] Data, DateTime Timestamp);
