/*
 * Decides whether missed matches restrict rooms or matchmaking, and paces connection checks for
 * one match at a time. Each Begin that returns true should be followed by a Complete for the same
 * match. Attempt can come at any time and makes a check due at once. A new match id resets all
 * state.
 */
using System;

namespace SelreRa {
  public sealed class LobbyConnectionGuard {
    public int Missed;
    public int Threshold;
    public string Policy;
    public string TestState;
    /// <summary>
    /// A Threshold of zero or less never restricts; Threshold 3 with Missed 3 does.
    /// </summary>
    public bool Reached { get { return Threshold > 0 && Missed >= Threshold; } }
    public bool BlocksRooms { get { return Reached && string.Equals(Policy, "ALL_ROOMS", StringComparison.Ordinal); } }
    /// <summary>
    /// ALL_ROOMS blocks both rooms and the queue, while MATCHMAKING blocks only the queue. The
    /// comparisons are case-sensitive, and a null Policy blocks nothing.
    /// </summary>
    public bool BlocksQueue { get { return Reached && (string.Equals(Policy, "MATCHMAKING", StringComparison.Ordinal) || string.Equals(Policy, "ALL_ROOMS", StringComparison.Ordinal)); } }
    public bool Testing { get {
        return TestState == "CREATED" || TestState == "PROVISIONING" ||
               TestState == "ALLOCATING" || TestState == "SERVER_STARTING" ||
               TestState == "SERVER_READY" || TestState == "CONNECTING" ||
               TestState == "IN_GAME";
    } }
  }

  internal sealed class MatchConnectionObservation {
    private readonly object gate = new object();
    private string current;
    private bool attempted;
    private bool confirmed;
    private bool pending;
    private double next;
    /// <summary>
    /// A different match clears every flag and holds its first check off for 5 seconds.
    /// </summary>
    private void Select(string match, double now) {
      if (current == match) return;
      current = match;
      attempted = confirmed = pending = false;
      next = now + 5;
    }
    internal void Attempt(string match, double now) {
      lock (gate) {
        Select(match, now);
        attempted = true;
        next = now;
      }
    }
    internal bool HasAttempted(string match) { lock (gate) return current == match && attempted; }
    internal bool Begin(string match, double now, out bool positive) {
      lock (gate) {
        Select(match, now);
        positive = attempted;
        if (string.IsNullOrEmpty(match) || pending || confirmed || now < next) return false;
        pending = true;
        next = now + 10;
        return true;
      }
    }
    internal void Complete(string match, bool positive, bool success, double now, double retry) {
      lock (gate) {
        if (current != match) return;
        pending = false;
        if (positive && success) confirmed = true;
        // After an Attempt, a check that ran before it was attempted is followed by a new one
        // straight away. A failed check waits at least 10 seconds: retry 3 at now 100 gives 110.
        if (!positive && attempted) next = now;
        else if (!success) next = now + Math.Max(10, retry);
      }
    }
  }
}
