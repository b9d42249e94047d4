/*
 * Defines immutable value records, each deriving from SessionItem, that carry one kind of session
 * payload: greeting, clipboard text, key and pointer input, video frames, file-transfer outcomes,
 * and SAS request and result.
 */
namespace SynoVo.Net;

/// <summary>
/// Protocol is 1 when the caller omits it.
/// </summary>
public sealed record HelloItem(string DisplayName, int Protocol = 1) : SessionItem;

public sealed record ClipboardItem(string Text) : SessionItem;
public sealed record InputItem(int VirtualKey, int ScanCode, bool Down) : SessionItem;
public sealed record PointerItem(
    double X, double Y, PointerAction Action, int Button, int Delta) : SessionItem;
/// <summary>
/// Generated equality compares Payload by array reference, not contents.
/// </summary>
public sealed record VideoItem(uint FrameId, bool Keyframe, byte[] Payload) : SessionItem;
public sealed record FileSavedItem(string Path, long Size) : SessionItem;
public sealed record FileFailedItem(string Name, string Error) : SessionItem;
public sealed record FileDeliveredItem(
    System.Guid TransferId, string Name, bool Ok, string? Error) : SessionItem;
public sealed record SasRequestItem() : SessionItem;
public sealed record SasResultItem(bool Ok, string? Error) : SessionItem;
