namespace TextObserver.Core
{
    /// <summary>
    /// Tracks semantic-zoom state for a map view: how deep the user has gone,
    /// which part of the corpus is now in focus, and whether a zoom-in has
    /// been nominated but not yet committed.
    ///
    /// This class owns the decisions -- whether a zoom-in should happen,
    /// which part it would enter, and when to step back out.
    ///
    /// Kept free of any UI dependency so it can be unit-tested headlessly.
    /// </summary>
    public sealed class SemanticZoomController
    {
        /// <summary>
        /// Tunables, fixed at construction. They govern how close the user
        /// must be to a named part, at what zoom level, before a zoom-in is
        /// offered, and the zoom level below which the user steps back out.
        /// </summary>
        public sealed record Options
        {
            /// <summary>
            /// Zoom level a user must reach before zooming into a part would
            /// even be offered. Below this, nearby parts are ignored so an
            /// ordinary whole-corpus view doesn't flicker into part views.
            /// </summary>
            public double EnterZoom { get; init; } = 4.0;

            /// <summary>
            /// Zoom level at or below which the user steps back out one
            /// level. Must be below 1.
            /// </summary>
            public double ExitZoom { get; init; } = 0.55;

            /// <summary>
            /// Maximum distance, in pixels, from the nearest part's marker to
            /// the centre of the view, for that part to count as "in focus"
            /// and trigger a zoom-in.
            /// </summary>
            public double EnterRadiusPixels { get; init; } = 70;

            /// <summary>
            /// When false, no zoom-in is offered regardless of proximity --
            /// the map stays at whatever level it is at.
            /// </summary>
            public bool ZoomTriggerEnabled { get; init; } = true;
        }

        /// <summary>
        /// Outcome of a proximity/zoom check: nothing to do yet, the
        /// threshold to enter a named part has been reached, or the user has
        /// zoomed back out past the exit threshold.
        /// </summary>
        public enum Decision
        {
            /// <summary>No transition threshold has been reached.</summary>
            None,
            /// <summary>
            /// The view is zoomed in and close to a part -- the caller should
            /// begin zooming into the nominated part. Not yet committed;
            /// commit with <see cref="SemanticZoomController.ConfirmEnter"/>.
            /// </summary>
            Enter,
            /// <summary>
            /// The view has zoomed back out past the exit threshold -- the
            /// caller should zoom back out one level and then commit with
            /// <see cref="SemanticZoomController.ConfirmExit"/>.
            /// </summary>
            Exit,
        }

        private readonly Options _options;
        private readonly List<string> _path = new();

        /// <summary>
        /// Creates a controller with the given tunables, or the defaults.
        /// </summary>
        public SemanticZoomController(Options? options = null)
        {
            _options = options ?? new Options();
            // Exit must lie below 1 so that stepping out takes a zoom below the entry scale, not
            // merely a return to it.
            if (_options.ExitZoom >= 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(options),
                    $"ExitZoom ({_options.ExitZoom}) must be below 1.");
            }
        }

        /// <summary>
        /// Current semantic-zoom depth -- one <see cref="Path"/> entry per
        /// level entered, so 0 in the corpus's own view and deepening by one
        /// for each part the user has zoomed into.
        /// </summary>
        public int Level => _path.Count;

        /// <summary>The part names entered, outermost first.</summary>
        public IReadOnlyList<string> Path => _path;

        /// <summary>
        /// The part currently in focus -- the innermost level entered, or
        /// null at the corpus's own view.
        /// </summary>
        public string? CurrentPart => _path.Count > 0 ? _path[^1] : null;

        /// <summary>
        /// A zoom-in has been nominated but not yet confirmed.
        /// </summary>
        public string? PendingPart { get; private set; }

        /// <summary>
        /// When false, no deeper zoom-in is offered once a part has been
        /// entered. Reset to true by <see cref="ConfirmExit"/> and
        /// <see cref="Reset"/>.
        /// </summary>
        public bool DeeperAllowed { get; set; } = true;

        /// <summary>
        /// Decides whether the current view state warrants entering the
        /// nominated part or stepping back out.
        /// </summary>
        /// <param name="zoom">Current view zoom level.</param>
        /// <param name="nearestPart">
        /// Name of the part nearest the centre of the view, or null if none.
        /// </param>
        /// <param name="distancePixels">
        /// Distance from that part's marker to the centre of the view.
        /// </param>
        public Decision Update(double zoom, string? nearestPart, double distancePixels)
        {
            //zoomed in somewhere, and zoom has dropped to the exit
            //threshold -- step back one level regardless of what is nearby
            if (Level > 0 && zoom <= _options.ExitZoom)
            {
                // Exit leaves PendingPart untouched. It is cleared only by ConfirmEnter,
                // ConfirmExit or Reset.
                return Decision.Exit;
            }

            if (!_options.ZoomTriggerEnabled)
            {
                return Decision.None;
            }

            //once zoomed in, only go deeper while that is allowed
            if (Level > 0 && !DeeperAllowed)
            {
                return Decision.None;
            }

            if (string.IsNullOrWhiteSpace(nearestPart))
            {
                return Decision.None;
            }

            //too zoomed out -- ignore nearby parts rather than flickering
            if (zoom < _options.EnterZoom)
            {
                return Decision.None;
            }

            //not close enough to any part to count as "in focus"
            if (distancePixels > _options.EnterRadiusPixels)
            {
                return Decision.None;
            }

            // Enter is returned again on every qualifying update until it is confirmed. Each time
            // PendingPart is overwritten with the current nearest part.
            PendingPart = nearestPart;
            return Decision.Enter;
        }

        /// <summary>
        /// Commits a previously nominated <see cref="Decision.Enter"/> -- the
        /// part becomes the new current level.
        /// </summary>
        public void ConfirmEnter(string part)
        {
            // The given part is added as passed, even if it differs from PendingPart or repeats a
            // level already entered.
            _path.Add(part);
            PendingPart = null;
        }

        /// <summary>
        /// Commits a previously nominated <see cref="Decision.Exit"/> -- the
        /// current level is removed.
        /// </summary>
        public void ConfirmExit()
        {
            // Confirming an exit at level 0 removes nothing, but it still clears the pending part
            // and re-enables deeper zoom.
            if (_path.Count > 0)
            {
                _path.RemoveAt(_path.Count - 1);
            }
            PendingPart = null;
            DeeperAllowed = true;
        }

        /// <summary>
        /// Returns the view to the corpus's own level.
        /// </summary>
        public void Reset()
        {
            _path.Clear();
            PendingPart = null;
            DeeperAllowed = true;
        }
    }
}
