/*
 * Attribute for classes and interfaces that adds one flag, AllowNullItems, to
 * JsonConverterAttribute, and only one may be applied per type. The flag stays false unless the
 * bool constructor or the property sets it. The string constructor passes its id to the base class
 * and leaves the flag unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Utilities;

namespace Newtonsoft.Json
{
  /// <summary>
  /// Marks a collection type and controls whether null items are allowed in it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
  internal sealed class JsonConverterCollectionAttribute : JsonContainerAttribute
  {
    /// <summary>
    /// Backing field for AllowNullItems; false unless set by the bool constructor or the property
    /// setter.
    /// </summary>
    private bool _allowNullItems;

    /// <summary>
    /// Gets or sets a value indicating whether null items are allowed in the collection.
    /// </summary>
    /// <value><c>true</c> if null items are allowed in the collection; otherwise, <c>false</c>.</value>
    public bool AllowNullItems
    {
      get { return _allowNullItems; }
      set { _allowNullItems = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonConverterCollectionAttribute"/> class.
    /// </summary>
    public JsonConverterCollectionAttribute()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonConverterCollectionAttribute"/> class.
    /// </summary>
    /// <param name="allowNullItems">if set to <c>true</c> then null items are allowed in the collection.</param>
    public JsonConverterCollectionAttribute(bool allowNullItems)
    {
      // Only this constructor sets the flag at construction; the parameterless and id constructors
      // leave it false.
      _allowNullItems = allowNullItems;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="JsonConverterCollectionAttribute"/> class.
    /// </summary>
    /// <param name="id">The container identifier.</param>
    public JsonConverterCollectionAttribute(string id) : base(id)
    {
    }
  }
}
