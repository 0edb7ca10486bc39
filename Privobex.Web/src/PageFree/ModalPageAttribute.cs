/*
 * Marks a page class as modal. The sizes are read by WriteInitModal, which treats 0 as unset.
 */
using System;

namespace Privobex.Web.PageFree
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class ModalPageAttribute : Attribute
    {
        public ModalPageAttribute()
        {
        }

        public int Width { get; set; }
        public int Height { get; set; }

        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
    }
}
