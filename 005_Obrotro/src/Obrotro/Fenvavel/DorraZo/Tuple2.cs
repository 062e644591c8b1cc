/*
 * Immutable one-, two- and three-item tuples with value equality, built as an inheritance chain in
 * which each level adds one item. A level's typed Equals checks for null and for the exact runtime
 * type through the Equals<TSelf> helper, compares its own item with AreEqual, then calls the base
 * typed Equals for the earlier items. Equals(object) routes through IfEqual to that typed Equals.
 * Hash codes chain the same way, with each level mixing its item into the base hash.
 */
using System;

namespace Obrotro.Fenvavel.DorraZo
{
    public class Tuple2<TFirst> : IEquatable<Tuple2<TFirst>>
    {
        /// <summary>
        /// Set only in the constructor, so items stay fixed after creation.
        /// </summary>
        public TFirst Item1 { get; private set; }

        public Tuple2(TFirst first)
        {
            Item1 = first;
        }

        #region Equality

        public bool Equals(Tuple2<TFirst> other)
        {
            return Equals(other, Item1Equal);
        }

        private Boolean Item1Equal(Tuple2<TFirst> other)
        {
            return AreEqual(Item1, other.Item1);
        }

        public override Boolean Equals(object obj)
        {
            return IfEqual<Tuple2<TFirst>>(obj);
        }

        public override Int32 GetHashCode()
        {
            // A null Item1 hashes to zero, matching Equals, which accepts null items.
            return Object.ReferenceEquals(Item1, null) ? 0 : Item1.GetHashCode();
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Boxing to object lets a null check run for any T, including nullable value types. Two
        /// nulls are equal, one null is not, and otherwise the item's own Equals decides.
        /// </summary>
        protected bool AreEqual<T>(T left, T right)
        {
            object leftVal = left;
            object rightVal = right;
            bool isLeftNull = Object.ReferenceEquals(leftVal, null);
            bool isRightNull = Object.ReferenceEquals(rightVal, null);
            if (isLeftNull || isRightNull)
            {
                return (isLeftNull == isRightNull);    
            }
            return left.Equals(right);
        }

        protected bool IfEqual<TSelf>(object value) where TSelf : Tuple2<TFirst>
        {
            // The exact type test means a two-item tuple never equals a three-item one even when
            // their shared items match, which keeps equality symmetric.
            return (Object.ReferenceEquals(this, value) || (value != null && typeof(TSelf) == value.GetType() && ((IEquatable<TSelf>)this).Equals(value as TSelf)));
        }

        /// <summary>
        /// A null other returns false before compare runs, so the item delegates can read other's
        /// items without checking for null.
        /// </summary>
        protected bool Equals<TSelf>(TSelf other, Func<TSelf, bool> compare)
        {
            return !(other == null) &&
                   GetType() == other.GetType() &&
                   compare(other);
        }
        #endregion
    }

    #region Extensions

    public class Tuple2<TFirst, TSecond> : Tuple2<TFirst>, IEquatable<Tuple2<TFirst, TSecond>>
    {
        public TSecond Item2 { get; private set; }

        public Tuple2(TFirst first, TSecond second) : base(first)
        {
            Item2 = second;
        }

        #region Equality

        public bool Equals(Tuple2<TFirst, TSecond> other)
        {
            // Item2 is compared first, then base.Equals checks Item1 and repeats the type test.
            return Equals(other, Item2Equal) && base.Equals(other);
        }

        private bool Item2Equal(Tuple2<TFirst, TSecond> other)
        {
            return AreEqual(Item2, other.Item2);
        }

        public override bool Equals(Object obj)
        {
            return IfEqual<Tuple2<TFirst, TSecond>>(obj);
        }

        public override int GetHashCode()
        {
            //Multiplies the hash code of the second element by a 16-bit prime, adds the base
            //hash code and folds the upper and lower 32 bits of the result together with an xor.
            long multiplyHash = ((Object.ReferenceEquals(Item2, null) ? 0 : Item2.GetHashCode()) * 65521) + base.GetHashCode();
            // For example, an Item2 hash of 2 and a base hash of 3 give 2 * 65521 + 3 = 131045.
            // Its upper 32 bits are zero, so the result is 131045.
            return (int)((multiplyHash >> 32) ^ (multiplyHash & 0xFFFFFFFF)); 
        }

        #endregion
    }

    public class Tuple2<TFirst, TSecond, TThird> : Tuple2<TFirst, TSecond>, IEquatable<Tuple2<TFirst, TSecond, TThird>>
    {
        public TThird Item3 { get; private set; }

        public Tuple2(TFirst first, TSecond second, TThird third) : base(first, second)
        {
            Item3 = third;
        }

        #region Equality

        public bool Equals(Tuple2<TFirst, TSecond, TThird> other)
        {
            return Equals(other, Item3Equal) && base.Equals(other);
        }

        private bool Item3Equal(Tuple2<TFirst, TSecond, TThird> other)
        {
            return AreEqual(Item3, other.Item3);
        }

        public override bool Equals(Object obj)
        {
            return IfEqual<Tuple2<TFirst, TSecond, TThird>>(obj);
        }

        public override Int32 GetHashCode()
        {
            //Same as base class just the hash code of the third element is mixed in as well
            long multiplyHash = ((Object.ReferenceEquals(Item3, null) ? 0 : Item3.GetHashCode()) * 65521) + base.GetHashCode();
            return (int)((multiplyHash >> 32) ^ (multiplyHash & 0xFFFFFFFF));
        }

        #endregion
    }

    /// <summary>
    /// Lets the compiler infer the type arguments; only the three-item tuple has a factory here.
    /// </summary>
    public static class Tuple2
    {
        public static Tuple2<TFirst, TSecond, TThird> Create<TFirst, TSecond, TThird>(TFirst first, TSecond second, TThird third)
        {
            return new Tuple2<TFirst, TSecond, TThird>(first, second, third);
        }
    }

    #endregion
}
