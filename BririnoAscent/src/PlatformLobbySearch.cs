/*
 * Filters lobby listings against a search filter, orders them deterministically and caps the
 * count. Invalid listings or metadata are always dropped; each other test applies only when its
 * filter flag asks for it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bririno.Ascent
{
    // Shared filter and ordering policy so UI and transport adapters
    // converge on one deterministic result set.
    public static class PlatformLobbySearch
    {
        /// <summary>
        /// A null candidate list yields an empty array.
        /// </summary>
        public static PlatformLobbyListing[] FilterAndSort(
            IReadOnlyList<PlatformLobbyListing> candidates,
            PlatformLobbySearchFilter filter,
            int maximumResults = 3)
        {
            var results = new List<PlatformLobbyListing>();
            if (candidates != null)
            {
                foreach (var candidate in candidates)
                {
                    if (!candidate.IsValid || !candidate.Lobby.Metadata.IsValid)
                    {
                        continue;
                    }
                    if (filter.FriendsOnly && !candidate.IsFriendLobby)
                    {
                        continue;
                    }
                    if (filter.CompatibleOnly &&
                        !PlatformLobbyCompatibility.TryValidate(
                            candidate.Lobby,
                            filter.GameVersion,
                            filter.ProtocolVersion,
                            out _))
                    {
                        continue;
                    }
                    if (!filter.IncludeInProgress &&
                        candidate.Lobby.Metadata.State != PlatformLobbyState.Open)
                    {
                        continue;
                    }
                    // A lobby counts as full once its members reach its maximum, so 4 of 4 is
                    // excluded but 3 of 4 is kept.
                    if (!filter.IncludeFull &&
                        candidate.Lobby.Metadata.MemberCount >= candidate.Lobby.MaxMembers)
                    {
                        continue;
                    }
                    if (filter.HasDifficulty &&
                        candidate.Lobby.Metadata.Difficulty != filter.Difficulty)
                    {
                        continue;
                    }
                    results.Add(candidate);
                }
            }

            // Order is friend lobbies first, then lower state values, then more members first,
            // then lobby id ignoring case. The final id comparison makes ties rare, so the
            // unstable List.Sort still gives the same order for the same input.
            results.Sort((left, right) =>
            {
                int friend = right.IsFriendLobby.CompareTo(left.IsFriendLobby);
                if (friend != 0)
                {
                    return friend;
                }
                int state = left.Lobby.Metadata.State.CompareTo(right.Lobby.Metadata.State);
                if (state != 0)
                {
                    return state;
                }
                int capacity = right.Lobby.Metadata.MemberCount
                    .CompareTo(left.Lobby.Metadata.MemberCount);
                return capacity != 0
                    ? capacity
                    : string.Compare(
                        left.Lobby.Id,
                        right.Lobby.Id,
                        System.StringComparison.OrdinalIgnoreCase);
            });
            // At least one result is kept, so a maximum of 0 or below acts as 1; the default keeps
            // three.
            int limit = Mathf.Max(1, maximumResults);
            if (results.Count > limit)
            {
                results.RemoveRange(limit, results.Count - limit);
            }
            return results.ToArray();
        }
    }
}
