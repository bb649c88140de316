// Stand-in for the outside library OcCommon, which no registry serves: a small working
// replacement holding only the members that TaskLibrary.Channels calls.
namespace OcCommon
{
    using System;

    /// <summary>
    /// One message (Value), or a batch (Array, null for a single message).
    /// </summary>
    public struct Holder<T>
    {
        public T Value { get; }
        public T[] Array { get; }

        public Holder(T value)
        {
            Value = value;
            Array = null;
        }

        public Holder(T[] array)
        {
            Value = default(T);
            Array = array;
        }

        public static implicit operator Holder<T>(T value) => new Holder<T>(value);
    }

    /// <summary>
    /// One response or a batch of responses; the default holds neither.
    /// </summary>
    public struct OptionalHolder<T>
    {
        readonly bool _hasValue;
        readonly T _value;
        readonly T[] _array;

        public OptionalHolder(T value)
        {
            _hasValue = true;
            _value = value;
            _array = null;
        }

        public OptionalHolder(T[] array)
        {
            _hasValue = false;
            _value = default(T);
            _array = array;
        }

        public static implicit operator OptionalHolder<T>(T value) => new OptionalHolder<T>(value);

        public Optional<T> OptionalValue => _hasValue ? new Optional<T>(_value) : default(Optional<T>);

        public OptionalArray<T> OptionalArray =>
            new OptionalArray<T>(_array == null
                ? System.Array.Empty<Optional<T>>()
                : System.Array.ConvertAll(_array, x => new Optional<T>(x)));
    }

    public struct Optional<T>
    {
        readonly T _value;

        public Optional(T value)
        {
            HasValue = true;
            _value = value;
        }

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new InvalidOperationException("The optional has no value.");
    }

    /// <summary>
    /// A batch's answers in input order, each an Optional.
    /// </summary>
    public struct OptionalArray<T>
    {
        readonly Optional<T>[] _items;

        public OptionalArray(Optional<T>[] items)
        {
            _items = items;
        }

        public int Length => _items?.Length ?? 0;

        public Optional<T> this[int index] => _items[index];
    }

    public static class OptionalExtensions
    {
        /// <summary>
        /// A value that is not a T, or is null, becomes empty.
        /// </summary>
        public static Optional<T> Downcast<TBase, T>(this Optional<TBase> optional) where T : class, TBase =>
            optional.HasValue && optional.Value is T value ? new Optional<T>(value) : default(Optional<T>);

        public static OptionalArray<T> Downcast<TBase, T>(this OptionalArray<TBase> array) where T : class, TBase
        {
            var items = new Optional<T>[array.Length];
            for (int i = 0; i < items.Length; i++)
                items[i] = array[i].Downcast<TBase, T>();
            return new OptionalArray<T>(items);
        }
    }
}
