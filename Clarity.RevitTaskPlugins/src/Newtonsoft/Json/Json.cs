/*
 * Declares two attributes. One applies to classes and interfaces and carries an AllowNullItems
 * flag, which is false unless a constructor or the property sets it; another constructor passes an
 * id to the base. The other is a data-free marker for constructors. Each may appear at most once
 * per target.
 */
using System;

namespace Newtonsoft.Json
{
    [AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple=false)]
    internal sealed class NullItemsContainerAttribute : JsonContainerAttribute
    {
        bool _allowNullItems;
        public bool AllowNullItems
        {
            get
            {
                return _allowNullItems;
            }
            set
            {
                _allowNullItems = value;
            }
        }

        public NullItemsContainerAttribute()
        {
        }
        public NullItemsContainerAttribute(bool allowNullItems)
        {
            _allowNullItems = allowNullItems;
        }
        public NullItemsContainerAttribute(string id)
            : base(id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false)]
    internal sealed class ConstructorMarkerAttribute : Attribute
    {
        public ConstructorMarkerAttribute()
        {
        }
    }
}
