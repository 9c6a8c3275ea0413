using System;
using System.Collections.Generic;

namespace MivaBex {
    // Client launch counting is by the real game processes, not by the launcher's own records.
    // The pending reservation covers the window in which a process has been asked to start but
    // does not exist in the snapshot yet — without it two rapid launches would each see a count
    // one too low and both pass the limit. Reservations the process never materialised for lapse
    // after a minute; a rise in the running count consumes the same number of reservations.
    public sealed class ClientLaunchSlots {
        /// <summary>
        /// Counts both running clients and pending reservations against this limit.
        /// </summary>
        public const int Limit = 5;
        private sealed class Pending { public Guid Id; public DateTime Created; }
        private readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// -1 marks "no snapshot yet", so the first Refresh consumes no reservations, since there
        /// is no earlier count to compare with.
        /// </summary>
        private int observed = -1;
        /// <summary>
        /// Returns running plus still-pending reservations. Example: observed 2, now running 4,
        /// three pending leaves one pending (oldest removed first) and returns 5.
        /// </summary>
        public int Refresh(int running, DateTime utcNow) {
            running = Math.Max(0, running);
            if (observed >= 0) {
                // A falling count consumes nothing. Only a rise is credited to reservations.
                int consumed = Math.Max(0, running - observed);
                while (consumed-- > 0 && pending.Count > 0) pending.RemoveAt(0);
            }
            observed = running;
            // Lapses reservations for processes that never appeared, so a failed start cannot hold
            // a slot for more than a minute.
            pending.RemoveAll(p => utcNow - p.Created > TimeSpan.FromSeconds(60));
            return running + pending.Count;
        }
        public bool TryReserve(int running, DateTime utcNow, out Guid reservation) {
            reservation = Guid.Empty;
            // Refresh runs before the check, so a just-started process is not counted twice.
            // Example: 3 running with 1 pending gives 4, which is under 5, so a reservation is
            // made and the total becomes 5.
            if (Refresh(running, utcNow) >= Limit) return false;
            reservation = Guid.NewGuid();
            pending.Add(new Pending { Id = reservation, Created = utcNow });
            return true;
        }
        /// <summary>
        /// An unknown or already consumed id matches nothing and changes nothing.
        /// </summary>
        public void Cancel(Guid reservation) { pending.RemoveAll(p => p.Id == reservation); }
    }
}
