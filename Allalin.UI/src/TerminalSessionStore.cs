using System.Text;
using System.Text.Json;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Remembers which terminal tabs were open, and which was selected, between runs.
/// </summary>
public class TerminalSessionStore
{
    public const string SessionKey = "terminal.session";
    public const int FormatVersion = 1;

    /// <summary>
    /// Applied both when writing and when reading, so neither a long session nor a hand-edited
    /// value grows past 50 terminals.
    /// </summary>
    public const int MostTerminalsRemembered = 50;

    private const string LocalKind = "local";
    private const string SshKind = "ssh";

    private readonly UiStateStore _uiState;

    /// <exception cref="ArgumentNullException"><paramref name="uiState"/> was <see langword="null"/>.</exception>
    public TerminalSessionStore(UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(uiState);

        _uiState = uiState;
    }

    /// <summary>
    /// <see langword="null"/> when nothing usable has been remembered.
    /// </summary>
    public virtual async Task<TerminalSession?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var values = await _uiState.LoadAsync(SessionKey, cancellationToken).ConfigureAwait(false);

        // The stored value passes through Parse, which turns anything unreadable into null rather
        // than an error.
        return values.TryGetValue(SessionKey, out var stored) ? Parse(stored!) : null;
    }

    /// <exception cref="ArgumentNullException"><paramref name="session"/> was <see langword="null"/>.</exception>
    public virtual Task SaveAsync(TerminalSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);

        return _uiState.SetAsync(SessionKey, Format(session), cancellationToken);
    }

    /// <summary>
    /// Removes the remembered terminals.
    /// </summary>
    public virtual Task ForgetAsync(CancellationToken cancellationToken = default) =>
        _uiState.RemoveAllExceptAsync(SessionKey, Array.Empty<string>(), cancellationToken);

    /// <summary>
    /// Format in <see cref="SessionKey"/>, version <see cref="FormatVersion"/>: each
    /// terminal's kind, an SSH terminal's connection, and the selected index when it
    /// names one of the terminals written. At most
    /// <see cref="MostTerminalsRemembered"/> terminals are kept.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="session"/> was <see langword="null"/>.</exception>
    public static string Format(TerminalSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Truncated before the selection is checked, so a selected tab beyond the first 50 is
        // written as null.
        var remembered = session.Terminals.Take(MostTerminalsRemembered).ToList();

        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer);

        writer.WriteStartObject();
        writer.WriteNumber("version", FormatVersion);

        writer.WriteStartArray("terminals");
        foreach (var terminal in remembered)
        {
            writer.WriteStartObject();

            if (terminal.ConnectionId is { } connectionId)
            {
                writer.WriteString("kind", SshKind);
                // The "D" form is the hyphenated GUID that Guid.TryParse reads back.
                writer.WriteString("connection", connectionId.ToString("D"));
            }
            else
            {
                writer.WriteString("kind", LocalKind);
            }

            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        // An out-of-range or missing selection is written as an explicit null so readers find a
        // "selected" key either way.
        if (session.Selected is { } selected && selected >= 0 && selected < remembered.Count)
        {
            writer.WriteNumber("selected", selected);
        }
        else
        {
            writer.WriteNull("selected");
        }

        writer.WriteEndObject();
        writer.Flush();

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// <see langword="null"/> for a value that is not a session this build wrote,
    /// which is treated as nothing remembered rather than as an error.
    /// </summary>
    public static TerminalSession? Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(stored);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var number)
                || number != FormatVersion
                || !root.TryGetProperty("terminals", out var terminals)
                || terminals.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var read = new List<RememberedTerminal>();
            int? selected = null;
            var indexInFile = 0;

            // A selection that is not an integer is ignored rather than failing the whole session.
            int? selectedInFile = root.TryGetProperty("selected", out var pick)
                                      && pick.ValueKind == JsonValueKind.Number
                                      && pick.TryGetInt32(out var chosen)
                ? chosen
                : null;

            foreach (var entry in terminals.EnumerateArray())
            {
                // Counts terminals kept, not entries read, so unreadable entries do not use up the
                // limit.
                if (read.Count >= MostTerminalsRemembered)
                {
                    break;
                }

                var terminal = ReadTerminal(entry);
                if (terminal is not null)
                {
                    // The selection refers to the file's index; it is remapped to the kept list.
                    // With entries local, unknown, ssh and selected 2, the selection becomes 1. A
                    // selected entry that was dropped leaves nothing selected.
                    if (selectedInFile == indexInFile)
                    {
                        selected = read.Count;
                    }

                    read.Add(terminal);
                }

                // Advanced for every entry, dropped ones included, to keep the file's indices.
                indexInFile++;
            }

            return new TerminalSession(read, selected);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// <see langword="null"/> for a shape this build doesn't know, dropped rather
    /// than remembered: a kind it does not recognise is one Allalin cannot say what
    /// it is, and mistaking it for local would open the wrong kind of terminal.
    /// </summary>
    private static RememberedTerminal? ReadTerminal(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object
            || !entry.TryGetProperty("kind", out var kind)
            || kind.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        switch (kind.GetString())
        {
            case LocalKind:
                return RememberedTerminal.Local;

            case SshKind:
                break;

            default:
                return null;
        }

        if (!entry.TryGetProperty("connection", out var id)
            || id.ValueKind != JsonValueKind.String
            || !Guid.TryParse(id.GetString(), out var connectionId)
            || connectionId == Guid.Empty)
        {
            return null;
        }

        return RememberedTerminal.Ssh(connectionId);
    }
}
