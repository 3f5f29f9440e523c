using System;

namespace BRASALIX.Models.Common
{
    /// <summary>
    /// Two values returned together as one JSON object {Item1, Item2}.
    /// </summary>
    public class ae<T1, T2> : Tuple<T1, T2>
    {
        public ae(T1 item1, T2 item2) : base(item1, item2)
        {
        }
    }
}
