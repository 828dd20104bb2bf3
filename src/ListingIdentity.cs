/*
 * Key for a product listing made of product, language, catalog and list. Two keys are equal when
 * all four values match, with strings compared by ==, so two null values count as equal. The hash
 * combines the same four values with XOR, which keeps it consistent with equality.
 */
namespace Prinerio.Storefront.Connector.AX2012CU12
{
	using System;

	public class ListingIdentity : IEquatable<ListingIdentity>
	{
		public long ProductId { get; set; }

		public string LanguageId { get; set; }

		public long CatalogId { get; set; }

		public string ListId { get; set; }

		public bool Equals(ListingIdentity other)
		{
			if (other == null)
				return false;

			return ProductId == other.ProductId &&
				   LanguageId == other.LanguageId &&
				   CatalogId == other.CatalogId &&
				   ListId == other.ListId;
		}

		public override bool Equals(object obj)
		{
			var castedObject = obj as ListingIdentity;

			if (castedObject == null)
				return false;

			// Calls the typed Equals with the two objects swapped, which gives the same result
			// because every comparison there is symmetric.
			return castedObject.Equals(this);

		}

		/// <summary>
		/// The properties are settable, so changing one after the key is stored in a hash set or
		/// dictionary changes its hash and the stored entry can no longer be found.
		/// </summary>
		public override int GetHashCode()
		{
			return ProductId.GetHashCode() ^
					(LanguageId == null ? 0 : LanguageId.GetHashCode()) ^
					CatalogId.GetHashCode() ^
					(ListId == null ? 0 : ListId.GetHashCode());
		}
	}
}
