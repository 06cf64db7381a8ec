/*
 * Manages a modal report form placed on a dimming layer over the given root, hidden until Open is
 * called. Editing either field runs Changed, which updates the length counter and enables Send
 * only while the input passes BugReport.Validate and no send is in flight. Send hands the form to
 * BugReport.Send, and its callback clears the sending flag, shows the outcome and, on success,
 * empties the draft. The sent flag then makes the next Open start over with a fresh form.
 */
using System;
using QuaviVex.Core;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// "Report a bug / suggest something": a modal form whose report goes out through BugReport.
    /// </summary>
    internal sealed class ReportWindow
    {
        private readonly VisualElement layer;
        private readonly GameController controller;
        private readonly Label heading;
        private readonly Label counter;
        private readonly Label status;
        private readonly Button bugTab;
        private readonly Button ideaTab;
        private readonly Button send;
        private readonly Button cancel;
        private readonly TextField title;
        private readonly TextField description;
        private readonly Toggle attachLog;
        /// <summary>
        /// Selected tab; SetKind keeps it in step with the heading, tab highlight, placeholders and
        /// log toggle.
        /// </summary>
        private BugReport.Kind kind;
        /// <summary>
        /// True from the handoff to BugReport.Send until its callback runs; it blocks a second
        /// send.
        /// </summary>
        private bool sending;
        /// <summary>
        /// Whether the last completed send succeeded; it makes the next Open reset the form.
        /// </summary>
        private bool sent;

        public bool IsOpen => layer.style.display != DisplayStyle.None;

        public ReportWindow(VisualElement root, GameController controller)
        {
            this.controller = controller;
            heading = UiKit.Text("", "dc-report-heading");
            bugTab = UiKit.Button("Bug", () => SetKind(BugReport.Kind.Bug), "dc-button--secondary", "dc-button--small", "dc-tab");
            ideaTab = UiKit.Button("Suggestion", () => SetKind(BugReport.Kind.Suggestion), "dc-button--secondary", "dc-button--small", "dc-tab");
            title = new TextField { maxLength = BugReport.TitleMax };
            title.AddToClassList("dc-field");
            title.AddToClassList("dc-report-field");
            description = new TextField { multiline = true, maxLength = BugReport.DescriptionMax };
            description.AddToClassList("dc-field");
            description.AddToClassList("dc-report-field");
            description.AddToClassList("dc-report-description");
            description.verticalScrollerVisibility = ScrollerVisibility.Auto;
            counter = UiKit.Text("", "dc-report-counter");
            title.RegisterValueChangedCallback(_ => Changed());
            description.RegisterValueChangedCallback(_ => Changed());
            attachLog = new Toggle(Loc.T("Attach game log")) { value = true };
            attachLog.AddToClassList("dc-report-toggle");
            status = UiKit.Text("", "dc-report-status");
            cancel = UiKit.Button("←  Cancel", Close, "dc-button--secondary", "dc-report-button");
            send = UiKit.Button("Send  ➤", Send, "dc-report-button");

            var paper = UiKit.Box("dc-panel", "dc-panel--solid", "dc-report").With(
                UiKit.Box("dc-report-head").With(heading, UiKit.Box("dc-report-tabs").With(bugTab, ideaTab)),
                UiKit.Text("TITLE", "dc-report-label"),
                title,
                UiKit.Text("DESCRIPTION", "dc-report-label"),
                description,
                UiKit.Box("dc-report-under").With(
                    UiKit.Text("The developers will read this. Don't write personal details or passwords.", "dc-report-note"),
                    counter),
                attachLog,
                status,
                UiKit.Box("dc-report-buttons").With(cancel, send));

            layer = UiKit.Layer("Report");
            layer.AddToClassList("dc-dim");
            // Makes the layer itself catch pointer events, so clicks on the dimmed area hit it
            // instead of the game UI behind it.
            layer.pickingMode = PickingMode.Position;
            layer.Add(paper);
            root.Add(layer);
            UiKit.Show(layer, false);
        }

        public void Open(BugReport.Kind startWith = BugReport.Kind.Bug)
        {
            // The form resets only after a successful send, or when both fields are empty and
            // nothing is in flight. Otherwise the unsent draft and its kind are kept, and
            // startWith is ignored.
            if (sent || (!sending && string.IsNullOrEmpty(title.value) && string.IsNullOrEmpty(description.value)))
            {
                title.value = description.value = "";
                status.text = "";
                sent = false;
                SetKind(startWith);
            }
            UiKit.Show(layer, true);
            // Refreshes the counter and the Send state for whatever text the form now holds.
            Changed();
            title.Focus();
        }

        /// <summary>
        /// Hides the layer only; the draft stays for the next Open.
        /// </summary>
        public void Close() => UiKit.Show(layer, false);

        private void SetKind(BugReport.Kind k)
        {
            kind = k;
            var bug = k == BugReport.Kind.Bug;
            heading.text = Loc.T(bug ? "REPORT A BUG" : "SUGGEST SOMETHING");
            bugTab.EnableInClassList("dc-tab--on", bug);
            ideaTab.EnableInClassList("dc-tab--on", !bug);
            title.textEdition.placeholder = Loc.T(bug ? "In short, what's wrong" : "In short, your idea");
            description.textEdition.placeholder = Loc.T(bug
                ? "What you did, what happened and what you expected"
                : "What you'd like in the game and why it would be fun");
            // A log is mostly for bugs; a suggestion rarely needs one.
            attachLog.value = bug;
        }

        private void Changed()
        {
            // Counts trimmed characters, so leading and trailing spaces are not counted; a null
            // value counts as 0.
            var length = (description.value ?? "").Trim().Length;
            counter.text = $"{length} / {BugReport.DescriptionMax}";
            send.SetEnabled(!sending && BugReport.Validate(title.value, description.value) == null);
        }

        private void Send()
        {
            // Ignores a second click made before the callback returns.
            if (sending) return;
            var problem = BugReport.Validate(title.value, description.value);
            if (problem != null)
            {
                ShowStatus(problem, false);
                return;
            }
            sending = true;
            // Runs with sending already set, so the Send button is disabled while the report is
            // out.
            Changed();
            ShowStatus(Loc.T("Sending…"), true);
            BugReport.Send(kind, title.value, description.value, attachLog.value, controller,
                (ok, message) =>
                {
                    sending = false;
                    sent = ok;
                    ShowStatus(message, ok);
                    // Clearing the fields fires their change callbacks; the Changed call after it
                    // makes sure the counter and button match the result on both success and
                    // failure.
                    if (ok) title.value = description.value = "";
                    Changed();
                });
        }

        private void ShowStatus(string text, bool good)
        {
            status.text = text;
            // Only failures get the error style; in-progress and success messages use the plain
            // style.
            status.EnableInClassList("dc-report-status--error", !good);
        }
    }
}
