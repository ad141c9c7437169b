using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The banner a remote tree shows under its address bar while the transfer
/// queue, the source of truth, carries a delete, rename, copy, or move: what is
/// happening, how far it has got, and a way to stop it.
/// </summary>
public sealed partial class QueuedEditProgressViewModel : ViewModelBase
{
    readonly Action _stop;

    /// <param name="verb">
    /// The tense the localized sentences read, <c>deleted</c>, <c>renamed</c>,
    /// <c>copied</c>, or <c>moved</c>.
    /// </param>
    /// <param name="name">The item the edit names, for the banner and the Stop button.</param>
    /// <param name="planned">The files the edit descends to.</param>
    /// <param name="stop">Stops the queue; must not block.</param>
    public QueuedEditProgressViewModel(string verb, string name, int planned, Action stop)
    {
        ArgumentNullException.ThrowIfNull(verb);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(stop);
        // A plan of at least one file keeps Percent from ever dividing by zero here.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(planned);

        Verb = verb;
        Name = name;
        _stop = stop;
        // The banner opens as still queueing with nothing settled, so the bar starts at zero.
        Counts = new(planned, 0, 0, 0, 0, 0, Queueing: true);
    }

    /// <summary>The tense the localized sentences read.</summary>
    public string Verb { get; }

    /// <summary>The item the edit names.</summary>
    public string Name { get; }

    /// <summary>
    /// Text, Percent and AccessibleName all derive from Counts, so each is raised when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text), nameof(Percent), nameof(AccessibleName))]
    public partial QueuedEditCounts Counts { get; private set; }

    /// <summary>
    /// Stopping changes the sentence and disables Stop, so both are raised with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text), nameof(AccessibleName))]
    [NotifyCanExecuteChangedFor(nameof(StopCommand))]
    public partial bool IsStopping { get; private set; }

    /// <summary>How far the banner's progress bar stands, 0 to 100.</summary>
    /// <remarks>
    /// Settled work only: a file settles as it ends, whether it succeeded,
    /// failed, or was cancelled. A file waiting to be retried has not, nor has
    /// one still queueing, so neither moves the bar.
    /// </remarks>
    public double Percent => Counts.Planned is 0 ? 0 : 100.0 * Counts.Settled / Counts.Planned;

    /// <summary>
    /// The banner's sentence: how many of the planned files have been
    /// <see cref="QueuedEditCounts.Succeeded">done</see>, then anything else worth
    /// knowing, strung together.
    /// </summary>
    public string Text
    {
        get
        {
            var counts = Counts;
            // Any verb other than the first three reads as a move.
            var done = Verb switch
            {
                "deleted" => Localized.Format("Deleting \"{0}\": {1} of {2} files done.", Name, counts.Succeeded, counts.Planned),
                "renamed" => Localized.Format("Renaming \"{0}\": {1} of {2} files done.", Name, counts.Succeeded, counts.Planned),
                "copied" => Localized.Format("Copying \"{0}\": {1} of {2} files done.", Name, counts.Succeeded, counts.Planned),
                _ => Localized.Format("Moving \"{0}\": {1} of {2} files done.", Name, counts.Succeeded, counts.Planned),
            };

            var notes = new List<string> { done };
            if (counts.Failed > 0)
            {
                notes.Add(Localized.Format("{0} failed.", counts.Failed));
            }

            if (counts.Retrying > 0)
            {
                notes.Add(Localized.Format("{0} waiting to be retried.", counts.Retrying));
            }

            // Stopping takes the place of the queueing note, since adding more files no longer
            // matters once a stop is asked.
            if (IsStopping)
            {
                notes.Add(Localized.Of("Stopping..."));
            }
            else if (counts.Queueing)
            {
                notes.Add(Localized.Of("Still adding files to the Transfer Queue."));
            }

            // Notes join with spaces in a fixed order: done, failed, retrying, then stopping or
            // queueing.
            return string.Join(" ", notes);
        }
    }

    /// <summary>The Stop button's label.</summary>
    public static string StopText => Localized.Of("Stop");

    /// <summary>
    /// <see cref="StopText"/> as a property the Stop button can bind, which an
    /// attached <c>x:Static</c> cannot be from a data template.
    /// </summary>
    public string StopLabel => StopText;

    /// <summary>The Stop button's accessible name, kept apart from its label.</summary>
    public string StopName => Localized.Format("Stop {0}", Name);

    /// <summary>
    /// The banner's name for the progress region that announces it, the same
    /// sentence as <see cref="Text"/>.
    /// </summary>
    public string AccessibleName => Text;

    private bool CanStop() => !IsStopping;

    [RelayCommand(CanExecute = nameof(CanStop))]
    private void Stop()
    {
        // Guards a second call that reaches Stop before the command's CanExecute has been raised
        // again, so the queue is only stopped once.
        if (IsStopping)
        {
            return;
        }

        // Set before the callback so the button disables and the banner reads "Stopping..." even
        // when the queue reports back synchronously.
        IsStopping = true;
        _stop();
    }

    internal void Update(QueuedEditCounts counts, bool stopping)
    {
        Counts = counts;
        // Stopping only ever turns on here; a report that the queue is not stopping never clears a
        // stop the user already asked for.
        if (stopping)
        {
            IsStopping = true;
        }
    }
}
