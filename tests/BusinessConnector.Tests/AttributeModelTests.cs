/*
 * Checks that GenericBusinessAttribute turns the value given to its constructor into the .NET type
 * matching its declared BusinessAttributeDataType, and throws InvalidCastException when it cannot.
 * It also checks that GenericBusinessAttributeCollection looks attributes up by name. Set builds
 * an attribute and returns its Value, so each assertion reads as declared type, input value and
 * expected stored value.
 */
using System;
using BusinessConnector;
using Xunit;

// GenericBusinessConnector keeps its connector in a static field, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AttributeModelTests
{
	/// <summary>
	/// Builds an attribute named "a" and returns the value the constructor kept after conversion.
	/// </summary>
	static object Set(BusinessAttributeDataType type, object value)
	{
		return new GenericBusinessAttribute("a", type, value).Value;
	}

	[Fact]
	public void ValueIsConvertedToTheAttributeType()
	{
		Assert.Equal(42, Set(BusinessAttributeDataType.Int32, "42"));
		Assert.Equal(42L, Set(BusinessAttributeDataType.Int64, "42"));
		// The int 3 given for Double must come back as the double 3.0, because Assert.Equal on
		// boxed objects fails if the value stays an int.
		Assert.Equal(3.0, Set(BusinessAttributeDataType.Double, 3));
		Assert.Equal("7", Set(BusinessAttributeDataType.String, 7));
		Assert.Equal(new DateTime(2026, 12, 14), Set(BusinessAttributeDataType.DateTime, "2026-12-14"));
		Guid id = Guid.NewGuid();
		Assert.Equal(id, Set(BusinessAttributeDataType.Guid, id.ToString()));
		LookupType lookup = new LookupType { Value = id.ToString() };
		// Lookup, Picklist and Unknown keep the very object passed in, and Assert.Same checks this
		// by reference.
		Assert.Same(lookup, Set(BusinessAttributeDataType.Lookup, lookup));
		PicklistType picklist = new PicklistType { Name = "One", Value = "1" };
		Assert.Same(picklist, Set(BusinessAttributeDataType.Picklist, picklist));
		object unknown = new object();
		Assert.Same(unknown, Set(BusinessAttributeDataType.Unknown, unknown));
	}

	[Fact]
	public void ValueThatDoesNotFitItsTypeThrowsInvalidCast()
	{
		Assert.Throws<InvalidCastException>(() => Set(BusinessAttributeDataType.Int32, "forty-two"));
		// A null Guid is refused with a cast error rather than stored.
		Assert.Throws<InvalidCastException>(() => Set(BusinessAttributeDataType.Guid, null));
		Assert.Throws<InvalidCastException>(() => Set(BusinessAttributeDataType.Lookup, "not a lookup"));
		// A lookup without Value and a picklist without Name are both refused, so these types need
		// those members set.
		Assert.Throws<InvalidCastException>(() => Set(BusinessAttributeDataType.Lookup, new LookupType { Name = "no value" }));
		Assert.Throws<InvalidCastException>(() => Set(BusinessAttributeDataType.Picklist, new PicklistType { Value = "1" }));
	}

	[Fact]
	public void CollectionFindsTheFirstAttributeOfAName()
	{
		GenericBusinessAttributeCollection collection = new GenericBusinessAttributeCollection();
		collection.Add(new GenericBusinessAttribute("name", "first"));
		collection.Add(new GenericBusinessAttribute("name", "second"));

		Assert.Equal(2, collection.Count);
		// Both same-named attributes are kept, since Count is 2. GetAttribute returns the one
		// added first, and an unknown name gives null instead of throwing.
		Assert.Equal("first", collection.GetAttribute("name").Value);
		Assert.Null(collection.GetAttribute("missing"));
	}
}
