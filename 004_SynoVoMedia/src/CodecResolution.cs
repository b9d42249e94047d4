/*
 * Resolves a chosen codec preference against the detected encoders. The result is a concrete
 * codec, whether it is available, and a reason text when it is not. The same encoders also decide
 * which preferences a selector can offer. Both methods count H.264 as present when either its
 * hardware or its software encoder exists.
 */
using SynoVo.Core;
using System.Collections.Generic;

namespace SynoVo.Media;

public sealed record EncoderSet(bool H264Hardware, bool H264Software, bool H265, bool Av1, bool Jpeg);
public readonly record struct CodecResolution(CodecPreference Codec, bool Available, string? Reason);

public static class CodecResolver
{
    public static CodecResolution Resolve(CodecPreference selected, EncoderSet set)
    {
        // Auto always resolves to H.264, never to another codec. So with only H.265 present, Auto
        // still reports unavailable.
        if (selected == CodecPreference.Auto)
        {
            bool any = set.H264Hardware || set.H264Software;
            return new(CodecPreference.H264, any, any ? null : "Brak enkodera H.264");
        }
        bool available = selected switch
        {
            CodecPreference.H264 => set.H264Hardware || set.H264Software,
            CodecPreference.H265 => set.H265,
            CodecPreference.Av1 => set.Av1,
            CodecPreference.Jpeg => set.Jpeg,
            _ => false
        };
        return new(selected, available, available ? null : "Enkoder niedostępny");
    }
    public static IReadOnlyList<CodecPreference> Enabled(EncoderSet set)
    {
        // Auto is listed even when no encoder exists, and Resolve then marks it unavailable.
        var list = new List<CodecPreference> { CodecPreference.Auto };
        if (set.H264Hardware || set.H264Software) list.Add(CodecPreference.H264);
        if (set.H265) list.Add(CodecPreference.H265);
        if (set.Av1) list.Add(CodecPreference.Av1);
        if (set.Jpeg) list.Add(CodecPreference.Jpeg);
        return list;
    }
}
