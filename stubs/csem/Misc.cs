// Stand-in for the rest of the csem framework that the project uses (an outside library that no
// registry serves): module initializer base, extensions, circular buffer and event arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace csem
{
    /// <summary>Base of a library's initializer: the assembly it initializes and the step it runs.</summary>
    public abstract class ModuleInitializer
    {
        protected Assembly Assembly => GetType().Assembly;

        protected abstract void OnInitialize();
    }
}

namespace csem.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>The DescriptionAttribute text of the enum value, else its name.</summary>
        public static string ToDescriptionString(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }
    }
}

namespace csem.Collections
{
    /// <summary>Fixed-capacity buffer: a write past the capacity drops the oldest value.</summary>
    public class CircularBuffer<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        private int _start;

        public CircularBuffer(int capacity) { _items = new T[capacity]; }

        public int Count { get; private set; }

        public void Write(T item)
        {
            if (Count < _items.Length)
                _items[(_start + Count++) % _items.Length] = item;
            else
            {
                _items[_start] = item;
                _start = (_start + 1) % _items.Length;
            }
        }

        public void Clear()
        {
            _start = 0;
            Count = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return _items[(_start + i) % _items.Length];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace csem.Events
{
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public ValueChangedEventArgs(T value) { Value = value; }
        public T Value { get; }
    }
}
