/*
 * Lists four frame categories: text, binary, close, and too big.
 */
namespace VALNOTRA.RemoteLink.Protocol;

public enum FrameKind { Text, Binary, Close, TooBig }
