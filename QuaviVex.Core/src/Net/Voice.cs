using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuaviVex.Core.Net
{
    /// <summary>
    /// One room as the host has dressed it. <see cref="Name"/> is the
    /// conference id the room's channel is known by. <see cref="Speak"/> says
    /// whether you may talk in it – hearing is not permission.
    /// </summary>
    public readonly struct VoiceChannel
    {
        public readonly VoiceRoom Room;
        public readonly string Name;
        public readonly bool Speak;

        public VoiceChannel(VoiceRoom room, string name, bool speak)
        {
            Room = room;
            Name = name;
            Speak = speak;
        }

        /// <summary>
        /// A star marks the room you may speak in, so the dial can be read at a glance in logs.
        /// </summary>
        public override string ToString() => $"{Room}{(Speak ? "*" : "")}";
    }

    /// <summary>
    /// The conference ids you need to actually get it said. This is
    /// <see cref="VoicePlan"/> after the host has done its job: each room you
    /// may hear or talk in, with the id its channel is known by.
    ///
    /// <para><see cref="Decode"/> REJECTS a dial it cannot parse outright rather
    /// than defaulting to Off — loud-fail, so a malformed announcement is never
    /// silently treated as "you are off".</para>
    /// </summary>
    public sealed class VoiceChannels
    {
        /// <summary>The most channels a dial may carry.</summary>
        public const int MaxChannels = 4;

        /// <summary>Enough for a <see cref="Guid"/> in hex with room over.</summary>
        public const int MaxNameLength = 64;

        /// <summary>
        /// True when the dial is live at all. False is "proximity is off":
        /// <see cref="Channels"/> is then empty and <see cref="Speaking"/> is null.
        /// </summary>
        public bool On { get; }

        /// <summary>
        /// In the order the plan listed the rooms it may hear.
        /// </summary>
        public IReadOnlyList<VoiceChannel> Channels { get; }

        public VoiceChannels(bool on, IEnumerable<VoiceChannel> channels)
        {
            On = on;
            // When off, any channels passed in are dropped and the list stays empty, so an off
            // dial never lists rooms. A null list counts as no channels. The input is copied into
            // a new list.
            Channels = on ? (channels ?? Enumerable.Empty<VoiceChannel>()).ToList() : new List<VoiceChannel>();
        }

        /// <summary>The channel you may talk in, or null when there is none.</summary>
        public VoiceChannel? Speaking => Channels.Where(c => c.Speak).Select(c => (VoiceChannel?)c).FirstOrDefault();

        /// <summary>
        /// Built with a null list, which is fine because the off branch never reads it.
        /// </summary>
        public static readonly VoiceChannels Off = new VoiceChannels(false, null);

        /// <summary>
        /// Name the channels in a plan. An off plan gives <see cref="Off"/>.
        /// </summary>
        /// <param name="names">
        /// Hands out the id a room's channel is known by.
        /// </param>
        public static VoiceChannels From(VoicePlan plan, Func<VoiceRoom, string> names)
            => plan.IsOff ? Off
                : new VoiceChannels(true, plan.Hear.Select(r => new VoiceChannel(r, names(r), plan.CanSpeakIn(r))));

        /// <summary>
        /// A fresh random conference id. Lower-case hex only, so the shared
        /// <see cref="ValidName"/> gate holds.
        /// </summary>
        public static string NewName() => "bb" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Is this a conference id this client will ask anything of: bounded
        /// lower-case letters and digits, whoever wrote it.
        /// </summary>
        public static bool ValidName(string name)
            => !string.IsNullOrEmpty(name) && name.Length <= MaxNameLength && name.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'));

        /// <summary>
        /// The dial.
        /// </summary>
        public byte[] Encode() => NetCodec.Build(MessageType.Voice, w =>
        {
            w.Write(On);
            // Written as a byte, but Decode accepts at most MaxChannels. A dial with more channels
            // than that will not decode on the other side.
            w.Write((byte)Channels.Count);
            foreach (var channel in Channels)
            {
                // Decode rejects any byte that is not a defined VoiceRoom, so only defined rooms
                // survive the round trip.
                w.Write((byte)channel.Room);
                // A null name goes out as an empty string. ValidName rejects empty names, so the
                // receiver refuses the whole dial.
                w.Write(channel.Name ?? "");
                w.Write(channel.Speak);
            }
        });

        /// <summary>
        /// Null when the line is not a dial – too many channels, a room or name
        /// this client has no business acting on, or a truncated read. Never a
        /// defaulted Off.
        /// </summary>
        public static VoiceChannels Decode(BinaryReader r) { try {
            // Read order must match Encode exactly: on, count, then room, name and speak for each
            // channel. Only a short read is turned into null; any other exception from the reader
            // reaches the caller.
            var on = r.ReadBoolean();
            var count = r.ReadByte();
            // Checked before anything is allocated or read per channel, so a bad count costs
            // nothing.
            if (count > MaxChannels)
                return null;

            var list = new List<VoiceChannel>(count);
            for (int i = 0; i < count; i++)
            {
                var room    = (VoiceRoom)r.ReadByte();
                var name    = r.ReadString();
                var speak   = r.ReadBoolean();
                // A room listed twice is rejected, so a decoded dial holds each room at most once.
                if (!Enum.IsDefined(typeof(VoiceRoom), room) || !ValidName(name) || list.Any(c => c.Room == room))
                    return null;
                list.Add(new VoiceChannel(room, name, speak));
            }

            // At most one room may be yours to talk in; a dial that says more is rejected.
            if (list.Count(c => c.Speak) > 1)
                return null;

            // Off means nothing is open; a dial that is off but lists rooms is rejected.
            if (!on && list.Count > 0)
                return null;

            // On with no channels is accepted: the dial is live but there is nowhere to listen.
            return new VoiceChannels(on, list);
        } catch (EndOfStreamException) { return null; } }

        /// <summary>
        /// A string that is the same for dials with the same state and channels.
        /// </summary>
        public string Fingerprint()
            => On + ":" + string.Join(",", Channels.Select(c => $"{(byte)c.Room}{c.Name}{(c.Speak ? 1 : 0)}"));
    }
}
