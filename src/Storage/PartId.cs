/*
 * Base type for part identifiers whose equality and hash code depend only on Id. This lets them
 * serve as dictionary keys and be compared with == and !=.
 */
using System;
using QUADATO.Harness.StdProviders.Interfaces;

namespace QUADATO.Harness.StdProviders.Storage
{
	public abstract class PartId<T> : IStorageIdentifiable<T>, IEquatable<PartId<T>>
	{
		public abstract T Id {get;set;}
		public abstract bool IsValid();

		public override bool Equals(object obj)
		{
			if(ReferenceEquals(null, obj)) return false;
			if(ReferenceEquals(this, obj)) return true;
			// Through this overload, instances of different subclasses are never equal even when
			// their Ids match; the typed overload below does not check the type.
			return obj.GetType() == GetType() && Equals((PartId<T>)obj);
		}

		public bool Equals(PartId<T> other)
		{
			if(ReferenceEquals(other, null)) return false;
			return Id.Equals(other.Id);
		}

		public override int GetHashCode()
		{
			return Id.GetHashCode();
		}

		public static bool operator ==(PartId<T> left, PartId<T> right)
		{
			// The static object.Equals handles null on either side before calling the overridden
			// Equals.
			return Equals(left, right);
		}

		public static bool operator !=(PartId<T> left, PartId<T> right)
		{
			return !Equals(left, right);
		}
	}
}
