/*
 * Builds acknowledgement messages for an incoming HL7 message. ReadHeader copies the encoding
 * characters, MSH-2 to MSH-6, the trigger event and the control id from the incoming MSH segment
 * into an MshHeader. BuildMsh writes a reply MSH from that header, and CreateAck and
 * CreateAckWithStatus each append their own segments after it. Both public methods stamp the reply
 * with the local time and a fresh control id. They also echo the incoming control id, which links
 * the reply to the message it answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelviRo;
using Resources2;

namespace ApiPayloads
{
    /// <summary>
    /// Holds no state; every public call parses the message afresh, so the two entry points can be
    /// called in any order.
    /// </summary>
    internal static class AckBuilder
    {
        /// <summary>
        /// Splits the raw MSH line on the message's own field separator, so parts[0] is "MSH" and
        /// parts[n] is MSH-(n+1), because MSH-1 is the separator itself. Any field the line lacks
        /// becomes an empty string rather than an error, so a truncated header still yields a
        /// reply.
        /// </summary>
        private static MshHeader ReadHeader(string message)
        {
            MshFields fields = Hl7Msh.ParseMshFields(message);
            // When no raw MSH text comes back, an empty string is used, the split below gives a
            // single element, and every header field falls back to empty.
            string msh = fields.MshRaw ?? "";
            Hl7EncodingCharacters enc = Hl7EncodingCharacters.FromMessage(msh);
            string[] parts = msh.Split(enc.FieldSeparator);
            // MSH-2 is kept as received; when it is missing or empty, the UiStrings.ht() text is
            // used instead.
            string msh2 = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : UiStrings.ht();
            string triggerEvent = "";
            if (!string.IsNullOrEmpty(fields.MsgType))
            {
                // The trigger event is the second '^'-separated part of the message type, so
                // "ADT^A01" gives "A01"; a type with no '^' leaves it empty.
                string[] typeParts = fields.MsgType.Split('^');
                if (typeParts.Length > 1)
                    triggerEvent = typeParts[1];
            }
            // Argument order follows the MSH layout: MSH-3 and MSH-4 go in as the sending pair,
            // and MSH-5 and MSH-6 go in as the receiving pair.
            return new MshHeader(enc, msh2,
                parts.Length > 2 ? parts[2] : "",
                parts.Length > 3 ? parts[3] : "",
                parts.Length > 4 ? parts[4] : "",
                parts.Length > 5 ? parts[5] : "",
                triggerEvent, fields.ControlId);
        }

        /// <summary>
        /// Puts the incoming receiving application and facility in the MSH-3/MSH-4 sender positions
        /// and the incoming sender in MSH-5/MSH-6, which addresses the reply back to whoever sent
        /// the message. The empty slot after the timestamp is MSH-8. MSH-9 is UiStrings.Ho() joined
        /// to the trigger event by the component separator, and MSH-10 is the new control id.
        /// </summary>
        private static string BuildMsh(MshHeader header, string timestamp, string controlId)
        {
            char fs = header.Enc.FieldSeparator;
            char cs = header.Enc.ComponentSeparator;
            return $"MSH{fs}{header.Msh2}{fs}{header.ReceivingApp}{fs}{header.ReceivingFac}{fs}{header.SendingApp}{fs}{header.SendingFac}{fs}{timestamp}{fs}{fs}{UiStrings.Ho()}{cs}{header.TriggerEvent}{fs}{controlId}{fs}{UiStrings.hU()}{fs}{UiStrings.hu()}";
        }

        /// <summary>
        /// The reply is the MSH header plus one further segment that carries the UiStrings.hW()
        /// value and the incoming control id.
        /// </summary>
        internal static string CreateAck(string message)
        {
            MshHeader header = ReadHeader(message);
            // Local time, not UTC, formatted with the UiStrings.hV() pattern.
            string timestamp = DateTime.Now.ToString(UiStrings.hV());
            // The reply's own control id comes from a new GUID cut to its first 20 characters, so
            // each call yields a different id.
            string controlId = Guid.NewGuid().ToString(UiStrings.aZ()).Substring(0, 20);
            char fs = header.Enc.FieldSeparator;
            var builder = new StringBuilder();
            builder.Append(BuildMsh(header, timestamp, controlId));
            // The incoming message's control id sits two fields into this segment, after the
            // UiStrings.hW() value.
            builder.Append($"{UiStrings.hv()}{fs}{UiStrings.hW()}{fs}{header.ControlId}{UiStrings.hw()}");
            return builder.ToString();
        }

        /// <summary>
        /// Builds the same header and reply segment as CreateAck, but with the UiStrings.hX() value
        /// in place of UiStrings.hW(), the error text as one extra field, and a further segment
        /// that repeats the error text.
        /// </summary>
        internal static string CreateAckWithStatus(string message, string errorText)
        {
            MshHeader header = ReadHeader(message);
            string timestamp = DateTime.Now.ToString(UiStrings.hV());
            string controlId = Guid.NewGuid().ToString(UiStrings.aZ()).Substring(0, 20);
            char fs = header.Enc.FieldSeparator;
            char cs = header.Enc.ComponentSeparator;
            char sc = header.Enc.SubComponentSeparator;
            var builder = new StringBuilder();
            builder.Append(BuildMsh(header, timestamp, controlId));
            builder.Append($"{UiStrings.hv()}{fs}{UiStrings.hX()}{fs}{header.ControlId}{fs}{errorText}{UiStrings.hw()}");
            // This segment's first field holds three empty components and then a value made of
            // three UiStrings parts joined by the subcomponent separator. The error text is placed
            // three fields after the UiStrings.hz() value.
            builder.Append($"{UiStrings.hx()}{fs}{cs}{cs}{cs}{UiStrings.hY()}{sc}{UiStrings.hy()}{sc}{UiStrings.hZ()}{fs}{fs}{UiStrings.hz()}{fs}{fs}{fs}{errorText}{UiStrings.hw()}");
            return builder.ToString();
        }

        /// <summary>
        /// Snapshot of the incoming header values a reply needs; Enc keeps the separators so the
        /// reply uses the same ones as the incoming message. Equality, hashing, ToString and
        /// Deconstruct are all written out field by field, so a new property must be added to each
        /// of them.
        /// </summary>
        private readonly struct MshHeader : IEquatable<MshHeader>
        {
            /// <summary>
            /// Parameters are in MSH order, sending pair before receiving pair, and ReadHeader
            /// depends on that order.
            /// </summary>
            public MshHeader(WelviRo.Hl7EncodingCharacters Enc, string Msh2, string SendingApp, string SendingFac, string ReceivingApp, string ReceivingFac, string TriggerEvent, string ControlId)
            {
                this.Enc = Enc;
                this.Msh2 = Msh2;
                this.SendingApp = SendingApp;
                this.SendingFac = SendingFac;
                this.ReceivingApp = ReceivingApp;
                this.ReceivingFac = ReceivingFac;
                this.TriggerEvent = TriggerEvent;
                this.ControlId = ControlId;
            }

            public WelviRo.Hl7EncodingCharacters Enc { get; init; }
            public string Msh2 { get; init; }
            public string SendingApp { get; init; }
            public string SendingFac { get; init; }
            public string ReceivingApp { get; init; }
            public string ReceivingFac { get; init; }
            public string TriggerEvent { get; init; }
            public string ControlId { get; init; }

            /// <summary>
            /// Produces text of the form "MshHeader { Enc = ..., Msh2 = ..., ... }"; PrintMembers
            /// always returns true, so a space always precedes the closing brace.
            /// </summary>
            public override string ToString()
            {
                var builder = new System.Text.StringBuilder();
                builder.Append(nameof(MshHeader));
                builder.Append(" { ");
                if (PrintMembers(builder))
                    builder.Append(' ');
                builder.Append('}');
                return builder.ToString();
            }

            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append(nameof(Enc));
                builder.Append(" = ");
                builder.Append(Enc);
                builder.Append(", ");
                builder.Append(nameof(Msh2));
                builder.Append(" = ");
                builder.Append(Msh2);
                builder.Append(", ");
                builder.Append(nameof(SendingApp));
                builder.Append(" = ");
                builder.Append(SendingApp);
                builder.Append(", ");
                builder.Append(nameof(SendingFac));
                builder.Append(" = ");
                builder.Append(SendingFac);
                builder.Append(", ");
                builder.Append(nameof(ReceivingApp));
                builder.Append(" = ");
                builder.Append(ReceivingApp);
                builder.Append(", ");
                builder.Append(nameof(ReceivingFac));
                builder.Append(" = ");
                builder.Append(ReceivingFac);
                builder.Append(", ");
                builder.Append(nameof(TriggerEvent));
                builder.Append(" = ");
                builder.Append(TriggerEvent);
                builder.Append(", ");
                builder.Append(nameof(ControlId));
                builder.Append(" = ");
                builder.Append(ControlId);
                return true;
            }

            public static bool operator !=(MshHeader left, MshHeader right)
            {
                return !(left == right);
            }

            public static bool operator ==(MshHeader left, MshHeader right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                // Each field's hash is folded in by multiplying the running value by -1521134295
                // and adding the next hash, and the arithmetic wraps on overflow in the default
                // unchecked context. Values that are equal under Equals get equal hashes, because
                // both methods use the same default comparers.
                return ((((((EqualityComparer<WelviRo.Hl7EncodingCharacters>.Default.GetHashCode(Enc) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Msh2)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SendingApp)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(SendingFac)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ReceivingApp)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ReceivingFac)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(TriggerEvent)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ControlId);
            }

            public override bool Equals(object? obj)
            {
                // Only a boxed MshHeader can be equal; any other object, or null, gives false.
                return obj is MshHeader head && Equals(head);
            }

            public bool Equals(MshHeader other)
            {
                // Strings compare ordinally and case-sensitively through the default comparer, and
                // Enc uses whatever equality Hl7EncodingCharacters defines.
                return EqualityComparer<WelviRo.Hl7EncodingCharacters>.Default.Equals(Enc, other.Enc) &&
                       EqualityComparer<string>.Default.Equals(Msh2, other.Msh2) &&
                       EqualityComparer<string>.Default.Equals(SendingApp, other.SendingApp) &&
                       EqualityComparer<string>.Default.Equals(SendingFac, other.SendingFac) &&
                       EqualityComparer<string>.Default.Equals(ReceivingApp, other.ReceivingApp) &&
                       EqualityComparer<string>.Default.Equals(ReceivingFac, other.ReceivingFac) &&
                       EqualityComparer<string>.Default.Equals(TriggerEvent, other.TriggerEvent) &&
                       EqualityComparer<string>.Default.Equals(ControlId, other.ControlId);
            }

            /// <summary>
            /// Outputs the values in constructor order, so positional deconstruction lines up with
            /// the constructor arguments.
            /// </summary>
            public void Deconstruct(out Hl7EncodingCharacters Enc, out string Msh2, out string SendingApp, out string SendingFac, out string ReceivingApp, out string ReceivingFac, out string TriggerEvent, out string ControlId)
            {
                Enc = this.Enc;
                Msh2 = this.Msh2;
                SendingApp = this.SendingApp;
                SendingFac = this.SendingFac;
                ReceivingApp = this.ReceivingApp;
                ReceivingFac = this.ReceivingFac;
                TriggerEvent = this.TriggerEvent;
                ControlId = this.ControlId;
            }
        }
    }
}
