/*
 * Holds a decoded parameter: IoddVariable pairs an index with an IoddValue, which is either a
 * typed value or a record whose Items hold one IoddValue per record item.
 */
using System;
using System.Collections.Generic;

namespace Ellenex.Iodd
{
    public class IoddVariable
    {
        public int Index;
        public IoddValue Value;
    }

    public class IoddValue
    {
    }

    public class IoddSimpleValue<T> : IoddValue
    {
        public List<IoddAbstractValue<T>> Values;
    }

    public abstract class IoddAbstractValue<T> : IoddValue
    {
    }

    public class IoddSingleValue<T> : IoddAbstractValue<T>
    {
        public T Value;
    }

    public class IoddValueRange<T> : IoddAbstractValue<T>
    {
        public T Value;
    }

    public class IoddRecord : IoddValue
    {
        /// <summary>
        /// Created empty so that items can be appended directly.
        /// </summary>
        public List<IoddValue> Items = new List<IoddValue>();
    }
}
