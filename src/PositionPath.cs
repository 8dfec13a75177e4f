/*
 * Represents one location inside a message as six immutable parts: message type, segment, field,
 * data-type variant, component and sub-component. Instances are built through the constructor or
 * through init-only properties. Equality, hashing and the operators all compare the same six parts
 * in the same order, so two paths with equal parts are interchangeable as dictionary keys. The
 * struct can also print itself as readable text and be split back into its parts.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelviRo
{
    /// <summary>
    /// A default instance holds the default value of every part, so its Field, Component and
    /// SubComponent are 0.
    /// </summary>
    public readonly struct PositionPath: IEquatable<PositionPath>
    {

        private readonly MessageTypeKey _type;
        private readonly SegmentKey _segment;
        private readonly int _field;
        private readonly DataTypeCode _variant;
        private readonly int _component;
        private readonly int _subComponent;

        /// <summary>
        /// Arguments are stored unchanged with no range checks, so negative or zero indexes are
        /// accepted.
        /// </summary>
        public PositionPath(MessageTypeKey Type, SegmentKey Segment, int Field = 0, DataTypeCode Variant = default, int Component = 0, int SubComponent = 0)
        {
            _type = Type;
            _segment = Segment;
            _field = Field;
            _variant = Variant;
            _component = Component;
            _subComponent = SubComponent;
        }

        public MessageTypeKey Type
        {
            get => _type;
            // Init accessors let `with` expressions and object initializers replace single parts
            // while the struct stays readonly after construction.
            init => _type = value;
        }

        public SegmentKey Segment
        {
            get => _segment;
            init => _segment = value;
        }

        public int Field
        {
            get => _field;
            init => _field = value;
        }

        public DataTypeCode Variant
        {
            get => _variant;
            init => _variant = value;
        }

        public int Component
        {
            get => _component;
            init => _component = value;
        }

        public int SubComponent
        {
            get => _subComponent;
            init => _subComponent = value;
        }

        /// <summary>
        /// The output takes the form "PositionPath { Type = …, Segment = …, Field = 3, Variant = …,
        /// Component = 1, SubComponent = 0 }", and the text of each part comes from that part's own
        /// ToString.
        /// </summary>
        public override string ToString()
        {
            StringBuilder valueBuilder = new StringBuilder();
            valueBuilder.Append("PositionPath");
            valueBuilder.Append(" ");
            valueBuilder.Append("{ ");
            // PrintMembers always returns true, so the space before the closing brace is always
            // written.
            if (PrintMembers(valueBuilder))
            {
                valueBuilder.Append(' ');
            }
            valueBuilder.Append('}');
            return valueBuilder.ToString();
        }
        private bool PrintMembers(StringBuilder valueBuilder)
        {
            valueBuilder.Append("Type");
            valueBuilder.Append(" = ");
            valueBuilder.Append(Type.ToString());
            valueBuilder.Append(", ");
            valueBuilder.Append("Segment");
            valueBuilder.Append(" = ");
            valueBuilder.Append(Segment.ToString());
            valueBuilder.Append(", ");
            valueBuilder.Append("Field");
            valueBuilder.Append(" = ");
            valueBuilder.Append(Field.ToString());
            valueBuilder.Append(", ");
            valueBuilder.Append("Variant");
            valueBuilder.Append(" = ");
            valueBuilder.Append(Variant.ToString());
            valueBuilder.Append(", ");
            valueBuilder.Append("Component");
            valueBuilder.Append(" = ");
            valueBuilder.Append(Component.ToString());
            valueBuilder.Append(", ");
            valueBuilder.Append("SubComponent");
            valueBuilder.Append(" = ");
            valueBuilder.Append(SubComponent.ToString());
            return true;
        }
        /// <summary>
        /// The result is always the exact opposite of ==, which delegates to the typed Equals.
        /// </summary>
        public static bool operator !=(PositionPath left, PositionPath right)
        {
            return !(left == right);
        }

        public static bool operator ==(PositionPath left, PositionPath right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// The hash multiplies a running total by -1521134295 and then adds the next part's hash,
        /// so part order matters. If every part hashes to 0 except SubComponent at 5, the result is
        /// 5. Overflow wraps in the default unchecked context. Any part added to Equals must also
        /// be added here.
        /// </summary>
        public override int GetHashCode()
        {
            return ((((((EqualityComparer<MessageTypeKey>.Default.GetHashCode(_type) * -1521134295) + EqualityComparer<SegmentKey>.Default.GetHashCode(_segment)) * -1521134295 ) + EqualityComparer<int>.Default.GetHashCode(_field)) * -1521134295 + EqualityComparer<DataTypeCode>.Default.GetHashCode(_variant)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_component)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_subComponent);
        }
        
        public override bool Equals(object? obj)
        {
            // Null or any other type gives false; a boxed PositionPath is unboxed and compared by
            // its parts.
            return obj is PositionPath path && Equals(path);
        }

        public bool Equals(PositionPath other)
        {
            // Parts are compared in declaration order and the check stops at the first one that
            // differs.
            return EqualityComparer<MessageTypeKey>.Default.Equals(_type, other._type) && EqualityComparer<SegmentKey>.Default.Equals(_segment, other._segment) && EqualityComparer<int>.Default.Equals(_field, other._field) && EqualityComparer<DataTypeCode>.Default.Equals(_variant, other._variant) && EqualityComparer<int>.Default.Equals(_component, other._component) && EqualityComparer<int>.Default.Equals(_subComponent, other._subComponent);
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so `var (t, s, f, v, c, sc) = path`
        /// gives back the arguments that built it.
        /// </summary>
        public void Deconstruct(out MessageTypeKey Type, out SegmentKey Segment, out int Field, out DataTypeCode Variant, out int Component, out int SubComponent)
        {
            Type = this.Type;
            Segment = this.Segment;
            Field = this.Field;
            Variant = this.Variant;
            Component = this.Component;
            SubComponent = this.SubComponent;
        }
    }
}
