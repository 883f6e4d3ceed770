using System.Collections.Generic;

namespace DalroFen
{
    /// <summary>
    /// The three parts of an InfoPath field: its element, its prefixed name and its value. Two
    /// are equal when all three parts are, as with the anonymous type EvraZo.4 builds for the
    /// same purpose, so Distinct drops repeated fields.
    /// </summary>
    public class ae<TX, TName, TValue>
    {
        public ae(TX x, TName name, TValue value)
        {
            X = x;
            Name = name;
            Value = value;
        }

        public TX X { get; private set; }
        public TName Name { get; private set; }
        public TValue Value { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as ae<TX, TName, TValue>;
            return other != null
                   && EqualityComparer<TX>.Default.Equals(X, other.X)
                   && EqualityComparer<TName>.Default.Equals(Name, other.Name)
                   && EqualityComparer<TValue>.Default.Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<TX>.Default.GetHashCode(X) * 31 * 31
                   + EqualityComparer<TName>.Default.GetHashCode(Name) * 31
                   + EqualityComparer<TValue>.Default.GetHashCode(Value);
        }
    }
}
