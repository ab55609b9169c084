/*
 * Implements an optional value as a readonly struct: a flag plus a value, where a null value
 * always counts as absent. Either is the core branch. ThenMaybe, Map, Filter, ShouldBe and
 * DefaultValue are all built on it, and each returns Absent without calling the delegate when no
 * value is held. The static Maybe class offers generic factories, including ones that unwrap
 * Nullable<T>.
 */
using System;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
namespace EFDataAccessLibrary.Generics
{
    public readonly struct Maybe<T>
    {
        private readonly bool exists;
        private readonly T value;
        /// <summary>
        /// default(Maybe&lt;T&gt;) has exists false, which is the absent state, so no constructor
        /// runs.
        /// </summary>
        public static Maybe<T> Absent => default;

        public static Maybe<T> Exists(T value) => new(value);

        public Maybe(T value)
        {
            this.value = value;
            // Wrapping null gives an absent instance, so Exists(null) is Absent as well.
            exists = this.value is not null;
        }

        public bool Exists() => exists;

        /// <summary>
        /// When absent, value is default(T).
        /// </summary>
        public bool Exists([MaybeNullWhen(false)] out T value)
        {
            value = this.value;
            return exists;
        }

        public U Either<U>(Func<T, U> ifExists, Func<U> ifAbsent)
        {
            return Exists(out T value) ? ifExists(value) : ifAbsent();
        }
        public Maybe<U> ThenMaybe<U>(Func<T, Maybe<U>> whenExists)
        {
            return Either(
                whenExists,
                ifAbsent: () => Maybe<U>.Absent
            );
        }
        public Maybe<U> ShouldBe<U>(Func<T, U> whenExists)
        {
            // Maybe<U>.Exists also treats null as absent, so for reference results this behaves
            // like Map.
            return ThenMaybe(whenExists: (value) => Maybe.Create(whenExists(value)));
        }
        /// <summary>
        /// Unwraps a Nullable result: a mapper returning (int?)3 gives Exists(3) as
        /// Maybe&lt;int&gt;, and null gives Absent. Map would give Maybe&lt;int?&gt; instead.
        /// </summary>
        public Maybe<U> ShouldBe<U>(Func<T, U?> whenExists) where U : struct
        {
            return ThenMaybe(whenExists: (value) => Maybe.Create(whenExists(value)));
        }
        /// <summary>
        /// Runs the action only when a value exists and returns the same instance so calls can be
        /// chained.
        /// </summary>
        public Maybe<T> ShouldDo(Action<T> action)
        {
            if (Exists(out T value))
            {
                action(value);
            }
            return this;
        }
        public Maybe<U> Map<U>(Func<T, U> mapper)
        {
            return ThenMaybe(whenExists: value => Maybe<U>.Exists(mapper(value)));
        }
        public Maybe<T> Filter(Predicate<T> predicate)
        {
            // A value that fails the predicate becomes Absent.
            return ThenMaybe(value => predicate(value) ? Maybe<T>.Exists(value) : Maybe<T>.Absent);
        }
        public T DefaultValue(T defaultValue)
        {
            return Either(
                ifExists: (value) => value,
                ifAbsent: () => defaultValue
            );
        }
    }
    public static class Maybe
    {
        public static Maybe<T> Absent<T>() => Maybe<T>.Absent;

        public static Maybe<T> Exists<T>(T value) => Maybe<T>.Exists(value);
        public static Maybe<T> Create<T>(T value) => value is not null ? Exists(value) : Absent<T>();
        public static Maybe<T> Create<T>(T? value) where T : struct => value.HasValue ? Exists(value.Value) : Absent<T>();
        /// <summary>
        /// A false predicate gives Absent even for a non-null value; a true one still gives Absent
        /// for null.
        /// </summary>
        public static Maybe<T> CreateIf<T>(bool predicate, T value) => predicate ? Create(value) : Absent<T>();
        public static Maybe<T> CreateIf<T>(bool predicate, T? value) where T : struct => predicate ? Create(value) : Absent<T>();
    }
}
