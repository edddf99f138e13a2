namespace TextObserver.Core
{
    /// <summary>
    /// Keeps track of the checked-or-unchecked state of each interpolation step.
    /// </summary>
    public sealed class InterpolationSequence
    {
        /// <summary>
        /// Each position is one step, and the value is whether that step is active. Step indices
        /// are list positions, so removing steps shifts the indices of later steps.
        /// </summary>
        private readonly List<bool> _active = new();

        /// <summary>Number of steps tracked.</summary>
        public int Count => _active.Count;

        /// <summary>Appends one step, active by default.</summary>
        public void Add(bool cycleNext = true) => _active.Add(cycleNext);

        /// <summary>Removes all steps.</summary>
        public void Clear() => _active.Clear();

        /// <summary>
        /// Grows or shrinks the sequence to <paramref name="count"/> steps.
        /// New steps take <paramref name="activeByDefault"/>; existing steps keep their state.
        /// </summary>
        public void Resize(int count, bool activeByDefault = true)
        {
            while (_active.Count > count) _active.RemoveAt(_active.Count - 1);
            while (_active.Count < count) _active.Add(activeByDefault);
        }

        /// <summary>True when the step at <paramref name="index"/> is active; out of range → false.</summary>
        public bool IsActive(int index) => index >= 0 && index < _active.Count && _active[index];

        /// <summary>Sets the state of <paramref name="index"/>. Out-of-range indices are ignored.</summary>
        public void SetActive(int index, bool active)
        {
            // Out-of-range writes are ignored here, matching IsActive, which returns false for
            // out-of-range reads.
            if (index >= 0 && index < _active.Count) _active[index] = active;
        }

        /// <summary>Activates every step.</summary>
        public void ActivateAll() { for (int i = 0; i < _active.Count; i++) _active[i] = true; }

        /// <summary>Deactivates every step except the first.</summary>
        public void ActivateFirstOnly() { for (int i = 0; i < _active.Count; i++) _active[i] = i == 0; }

        /// <summary>Indices of active steps, ascending.</summary>
        public IReadOnlyList<int> ActiveIndices
        {
            get
            {
                var result = new List<int>(_active.Count);
                // A new list is built on every get, so callers may hold on to it while the
                // sequence changes.
                for (int i = 0; i < _active.Count; i++) if (_active[i]) result.Add(i);
                return result;
            }
        }

        /// <summary>Number of active steps.</summary>
        public int ActiveCount
        {
            get { int n = 0; foreach (var a in _active) if (a) n++; return n; }
        }

        /// <summary>First active index, or -1.</summary>
        public int FirstActive()
        {
            for (int i = 0; i < _active.Count; i++) if (_active[i]) return i;
            return -1;
        }

        /// <summary>Last active index, or -1.</summary>
        public int LastActive()
        {
            for (int i = _active.Count - 1; i >= 0; i--) if (_active[i]) return i;
            return -1;
        }

        /// <summary>Next active step after <paramref name="from"/>, wrapping around. -1 when there are no steps; <paramref name="from"/> when nothing is active.</summary>
        public int NextActive(int from) => Shift(from, +1);

        /// <summary>Previous active step before <paramref name="from"/>, wrapping around. -1 when there are no steps; <paramref name="from"/> when nothing is active.</summary>
        public int PreviousActive(int from) => Shift(from, -1);

        private int Shift(int from, int direction)
        {
            if (_active.Count == 0) return -1;
            // With no active steps, the caller's position is returned unchanged rather than -1.
            if (ActiveCount == 0) return from;
            int index = from;
            for (int i = 0; i < _active.Count; i++)
            {
                // The second modulo wraps negatives. With 5 steps, moving back from 0 gives (-1 %
                // 5 + 5) % 5 = 4.
                index = ((index + direction) % _active.Count + _active.Count) % _active.Count;
                // At most Count positions are visited, and the last one visited is from itself. So
                // when from is the only active step, it is returned.
                if (_active[index]) return index;
            }
            return from;
        }

        /// <summary>
        /// Nearest active index before <paramref name="index"/>, or -1 when there is none.
        /// </summary>
        public int ActiveBefore(int index)
        {
            // Indices past the end are clamped to Count, and any index of 0 or less returns -1.
            for (int i = Math.Min(index, _active.Count) - 1; i >= 0; i--) if (_active[i]) return i;
            return -1;
        }
    }
}
