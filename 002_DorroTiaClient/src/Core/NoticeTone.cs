/*
 * Lists four notice tones: info, success, attention and fault.
 */
namespace DorroTia.Client.Core;

public enum NoticeTone { Info, Success, Attention, Fault }
