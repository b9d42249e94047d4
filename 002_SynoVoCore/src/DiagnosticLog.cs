/*
 * Collects timestamped lines in one in-memory buffer. A lock guards both appends and reads, so
 * Text returns a whole snapshot to any thread.
 */
using System.Text;

namespace SynoVo.Core;

/// <summary>Dziennik diagnostyki: linie z zegarem, trzymane w pamięci.</summary>
public sealed class DiagnosticLog
{
    private readonly object _gate = new();
    private readonly StringBuilder _builder = new();

    public void Write(string message)
    {
        // Local time is formatted outside the lock, keeping the locked section to the append.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}";
        lock (_gate)
        {
            _builder.AppendLine(line);
        }
    }

    public string Text
    {
        get
        {
            lock (_gate)
            {
                return _builder.ToString();
            }
        }
    }
}
