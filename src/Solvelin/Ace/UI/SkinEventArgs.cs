/*
 * Event data for skin changes: the kind of change plus optional payload, with All as the default
 * kind.
 */
using System;
using System.Linq;

namespace Solvelin.Ace.UI
{
    public class SkinEventArgs : EventArgs
    {
        /// <summary>
        /// Shared instance for the common whole-skin change, so callers need not allocate one.
        /// </summary>
        public static readonly SkinEventArgs All = new SkinEventArgs(SkinChangeKind.All);

        public SkinEventArgs()
        {
            ChangeType = SkinChangeKind.All;
            Data = null;
        }

        public SkinEventArgs(SkinChangeKind schk, object data)
        {
            ChangeType = schk;
            Data = data;
        }

        public SkinEventArgs(SkinChangeKind schk)
            : this(schk, null)
        {
        }

        public SkinChangeKind ChangeType { get; private set; }
        public object Data { get; private set; }
    }
}
