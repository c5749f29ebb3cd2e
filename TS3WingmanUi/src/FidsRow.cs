/*
 * Holds one flight's fixed schedule data and its changing display strings, and raises
 * PropertyChanged so bound UI refreshes. ApplyLiveDetails turns aircraft position, heading, speed
 * and strip data into column text. ApplyLiveState maps a numeric aircraft state and arrival flag
 * to a status label and colour. ApplyTimeStatus sets a schedule-based label unless the current
 * status is one of its listed live labels. IsComplete, HasLiveDetails and RunwayBadgeVisibility
 * are computed with no backing field, so the setters of their inputs raise their change events
 * too.
 */
using System;
using System.Linq;

using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TS3Wingman.Ui
{
    /// <summary>
    /// One row in the Flight Information Display.
    /// </summary>
    public class FidsRow : INotifyPropertyChanged
    {
        public string Time { get; init; } = "";
        public string Flight { get; init; } = "";
        public string OperatorCode { get; init; } = "";
        public string Airline { get; init; } = "";
        public string Airport { get; init; } = "";
        public string AcType { get; init; } = "";
        public bool IsArrival { get; init; }
        /// <summary>
        /// Compared against the current time in ApplyTimeStatus; the difference is positive while
        /// the scheduled time is still ahead.
        /// </summary>
        public TimeSpan ScheduledTs { get; init; }

        private string _status = "";
        public string Status
        {
            get => _status;
            // IsComplete reads Status, so it is notified here as well; otherwise bindings to
            // IsComplete would keep the old value.
            set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsComplete)); }
        }

        /// <summary>
        /// Setting this raises no change event, so IsComplete bindings pick it up only on the next
        /// Status assignment.
        /// </summary>
        public bool HandledLatch { get; set; }

        /// <summary>
        /// Written by ApplyLiveState from its altitudeFeet argument before the status is chosen.
        /// </summary>
        public float LastAltitudeFt { get; set; }

        /// <summary>
        /// True once latched or when Status holds either of the two finished labels; "At Gate"
        /// comes from ApplyLiveState for an arrival in state 16.
        /// </summary>
        public bool IsComplete => HandledLatch || Status == "At Gate" || Status == "Departed";

        /// <summary>
        /// Starts as the same grey that ApplyLiveState uses for unmatched states.
        /// </summary>
        private string _statusColor = "#6E7681";
        public string StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); }
        }

        private BitmapImage? _logo;
        public BitmapImage? Logo
        {
            get => _logo;
            set { _logo = value; OnPropertyChanged(nameof(Logo)); }
        }

        private string _altDisplay = "";
        public string AltDisplay
        {
            get => _altDisplay;
            // Each of the six column setters that HasLiveDetails reads also notifies
            // HasLiveDetails.
            set { _altDisplay = value; OnPropertyChanged(nameof(AltDisplay)); OnPropertyChanged(nameof(HasLiveDetails)); }
        }

        private string _hdgDisplay = "";
        public string HdgDisplay
        {
            get => _hdgDisplay;
            set { _hdgDisplay = value; OnPropertyChanged(nameof(HdgDisplay)); OnPropertyChanged(nameof(HasLiveDetails)); }
        }

        private string _spdDisplay = "";
        public string SpdDisplay
        {
            get => _spdDisplay;
            set { _spdDisplay = value; OnPropertyChanged(nameof(SpdDisplay)); OnPropertyChanged(nameof(HasLiveDetails)); }
        }

        private string _gateDisplay = "";
        public string GateDisplay
        {
            get => _gateDisplay;
            set { _gateDisplay = value; OnPropertyChanged(nameof(GateDisplay)); OnPropertyChanged(nameof(HasLiveDetails)); }
        }

        private string _rwyDisplay = "";
        public string RwyDisplay
        {
            get => _rwyDisplay;
            set { _rwyDisplay = value; OnPropertyChanged(nameof(RwyDisplay)); OnPropertyChanged(nameof(HasLiveDetails)); }
        }

        private string _twyDisplay = "";
        public string TwyDisplay
        {
            get => _twyDisplay;
            set { _twyDisplay = value; OnPropertyChanged(nameof(TwyDisplay)); OnPropertyChanged(nameof(HasLiveDetails)); }
        }

        private string _freqDisplay = "";
        public string FreqDisplay
        {
            get => _freqDisplay;
            // Frequency and flight level are not part of HasLiveDetails, so only their own change
            // is raised.
            set { _freqDisplay = value; OnPropertyChanged(nameof(FreqDisplay)); }
        }

        private string _flDisplay = "";
        public string FlDisplay
        {
            get => _flDisplay;
            set { _flDisplay = value; OnPropertyChanged(nameof(FlDisplay)); }
        }

        private string _runwayBadge = "";
        public string RunwayBadge
        {
            get => _runwayBadge;
            // An empty badge collapses it and any text shows it, so visibility is notified with
            // every change.
            set { _runwayBadge = value; OnPropertyChanged(nameof(RunwayBadge)); OnPropertyChanged(nameof(RunwayBadgeVisibility)); }
        }
        public System.Windows.Visibility RunwayBadgeVisibility =>
            string.IsNullOrEmpty(_runwayBadge) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

        private bool _telemetryVisible = true;
        public bool TelemetryVisible
        {
            get => _telemetryVisible;
            // Only HasLiveDetails is notified, not TelemetryVisible itself; hiding telemetry makes
            // HasLiveDetails false whatever the columns hold.
            set { _telemetryVisible = value; OnPropertyChanged(nameof(HasLiveDetails)); }
        }

        /// <summary>True when telemetry is visible and any data column has a value to show.</summary>
        public bool HasLiveDetails =>
            _telemetryVisible &&
            (!string.IsNullOrEmpty(_altDisplay) ||
             !string.IsNullOrEmpty(_hdgDisplay) ||
             !string.IsNullOrEmpty(_spdDisplay) ||
             !string.IsNullOrEmpty(_gateDisplay) ||
             !string.IsNullOrEmpty(_rwyDisplay) ||
             !string.IsNullOrEmpty(_twyDisplay));

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // ------------------------------------------------------------------
        // Live telemetry bridge methods.
        // Translate raw aircraft and strip data into UI-ready strings.
        // ------------------------------------------------------------------

        public void ApplyLiveDetails(Core.Ts3Airplane plane, Core.Ts3Strip? strip, string airportIcao,
            string? taxiwayName = null, string? gateName = null)
        {
            // Discard invalid coordinates
            if (Math.Abs(plane.Pos.X) > 100000f || Math.Abs(plane.Pos.Z) > 100000f)
            {
                // X or Z beyond ±100000 clears all nine display strings, including frequency and
                // badge, and stops here.
                ClearLiveDetails();
                return;
            }

            // Altitude: meters → feet, round to nearest 100, display as "N,NNN" or blank if ground
            float altFt = plane.Pos.Y * 3.28084f;
            // Metres to feet, rounded to hundreds: Y = 1000 gives 3280.84 ft, then 32.81, then 33,
            // shown as "3,300" with culture group separators. Math.Round rounds halves to even, so
            // 3250 ft shows "3,200". At 50 ft or below the column is blank.
            AltDisplay = altFt > 50f
                ? $"{(int)Math.Round(altFt / 100.0) * 100:N0}"
                : "";

            // Heading: true → magnetic (what the row shows).
            // Charts, runway headings and tower callouts are magnetic, so the HDG
            // column reads correctly against the runway degrees.
            int hdg = (int)Math.Round(Core.MagneticVariation.TrueToMagnetic(plane.HeadingDeg, airportIcao));
            // Wraps the converted heading into 0–359 even when it is negative or 360 or more: −3
            // becomes 357 and 360 becomes 0. It then shows as "357°" or "000°".
            hdg = ((hdg % 360) + 360) % 360;
            HdgDisplay = $"{hdg:000}°";

            // Speed: integer knots
            SpdDisplay = plane.Speed > 1f
                ? $"{(int)Math.Round(plane.Speed)}"
                : "";

            GateDisplay = gateName ?? "";
            // Uses the strip's controller frequency only when it is not blank; otherwise it falls
            // back to the aircraft's own value.
            FreqDisplay = !string.IsNullOrWhiteSpace(strip?.ControllerFreq) ? strip!.ControllerFreq : plane.ControllerFreq;
            RwyDisplay = strip?.Runway ?? "";
            FlDisplay = strip?.CruiseLevel ?? "";
            TwyDisplay = taxiwayName ?? "";

            // Runway badge: arrivals landing, vacating or cleared on approach;
            // departures at the hold short or line-up-and-wait.
            string badge = strip?.Runway ?? "";
            // An arrival shows its strip runway in states 3 or 13, or in state 2 once the strip is
            // cleared. A departure shows it in states 12 or 14. With no strip the badge text is
            // empty, so it stays hidden. Example: arrival, state 2, cleared strip, runway "27"
            // gives the badge "27".
            bool showBadge = !string.IsNullOrWhiteSpace(badge) &&
                (IsArrival
                    ? plane.State is 3 or 13 || (plane.State == 2 && (strip?.IsCleared ?? false))
                    : plane.State is 12 or 14);
            RunwayBadge = showBadge ? badge : "";
        }

        /// <summary>
        /// Blanks every display string but leaves Status, StatusColor and TelemetryVisible as they
        /// are.
        /// </summary>
        public void ClearLiveDetails()
        {
            AltDisplay = "";
            HdgDisplay = "";
            SpdDisplay = "";
            GateDisplay = "";
            RwyDisplay = "";
            TwyDisplay = "";
            FreqDisplay = "";
            FlDisplay = "";
            RunwayBadge = "";
        }

        /// <summary>
        /// The isArrival argument, not the IsArrival property, chooses the arrival or departure
        /// arm. Arms are tried top-down, so guarded arms must stay above the plain arm for the same
        /// pair. An arrival in state 2, not cleared, at 1800 ft gets "⚠ Not Cleared". At the
        /// default altitude 0 the guard fails and it gets "On Approach". A departure in state 7
        /// above 2500 ft gets "⚠ Hand Off". Unmatched pairs show "State N" in grey.
        /// </summary>
        public void ApplyLiveState(int state, bool isArrival, float speed = 0f, bool hasTaxied = false,
            bool hasLanded = false, string? runway = null, bool isCleared = false, float altitudeFeet = 0f)
        {
            // Recorded whatever status the switch picks.
            LastAltitudeFt = altitudeFeet;
            (string label, string color) = (state, isArrival) switch
            {
                (2, true) when isCleared => ("Cleared to Land", "#3FB950"),
                (2, true) when altitudeFeet > 0f && altitudeFeet < 2500f => ("⚠ Not Cleared", "#F85149"),
                (2, true) => ("On Approach", "#58A6FF"),
                (3, true) => ("Landing", "#3FB950"),
                (3, false) => ("Taxiing", "#D29922"),
                (4, true) => ("Going Around", "#C0392B"),
                (4, false) => ("Taxiing", "#D29922"),
                (5, false) => ("Taxiing", "#D29922"),
                (7, true) => ("Going Around", "#C0392B"),
                (7, false) when altitudeFeet > 2500f => ("⚠ Hand Off", "#F85149"),
                (7, false) => ("Airborne", "#58A6FF"),
                (8, true) => ("Landed-Holding Short", "#D29922"),
                (8, false) => ("Call for Push", "#D29922"),
                (9, true) => speed < 1f ? ("Holding", "#58A6FF") : ("Taxiing In", "#D29922"),
                (9, false) => ("Taxiing", "#D29922"),
                (12, false) when speed > 5f => ("Taxiing", "#D29922"),
                (12, false) when hasTaxied => ("Holding", "#58A6FF"),
                (12, false) => ("Pushback", "#D29922"),
                (13, true) => ("Vacating", "#3FB950"),
                (14, false) when isCleared => ("Cleared for Takeoff", "#3FB950"),
                (14, false) => ("Line Up and Wait", "#58A6FF"),
                (16, true) => ("At Gate", "#8B949E"),
                _ => ($"State {state}", "#6E7681")
            };
            // Assigning Status also refreshes IsComplete, so "At Gate" marks the row finished at
            // once.
            Status = label;
            StatusColor = color;
        }

        /// <summary>Resolves a schedule-based status. Statuses set from the live
        /// aircraft state are left untouched.</summary>
        public void ApplyTimeStatus(TimeSpan nowTs)
        {
            // Don't overwrite statuses set from live state
            if (Status is "On Approach" or "Landing" or "At Gate" or "Taxiing"
                       or "Holding" or "Going Around" or "Landed-Holding Short" or "Vacating"
                       or "Boarding" or "Pushback" or "Departed" or "Airborne"
                       or "Taxiing In" or "⚠ Hand Off" or "Call for Push" or "⚠ Not Cleared"
                       or "Departing" or "Cleared to Land" or "Cleared for Takeoff"
                       or "Line Up and Wait" || Status.StartsWith("State "))
                return;

            // Example: scheduled 14:30 with now 14:15 gives 15 minutes, "On Time". At 14:25 it
            // gives 5, which is "Expected" for arrivals or "Boarding" for departures. Exactly 30
            // minutes is not over 30, so it is "On Time". Past the schedule the difference is
            // negative and falls into the last band. "Boarding" is in the skip list, so once set
            // it stays; "Scheduled", "On Time" and "Expected" are recomputed on every call.
            System.TimeSpan diff = ScheduledTs - nowTs;
            (string status, string color) timeStatus;

            // Arrivals and departures differ only in the label for the final band of ten minutes
            // or less.
            if (IsArrival)
                timeStatus = diff.TotalMinutes > 30 ? ("Scheduled", "#6E7681")
                    : diff.TotalMinutes > 10 ? ("On Time", "#1A7F37") : ("Expected", "#3FB950");
            else
                timeStatus = diff.TotalMinutes > 30 ? ("Scheduled", "#6E7681")
                    : diff.TotalMinutes > 10 ? ("On Time", "#1A7F37") : ("Boarding", "#3FB950");

            (Status, StatusColor) = timeStatus;
        }
    }
}
