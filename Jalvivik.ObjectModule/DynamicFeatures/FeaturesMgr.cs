/*
 * Static helpers that classify a Product by its SuiteTag and answer entitlement questions. Every
 * feature check requires a suite ProductType and looks the feature up in EntitledFeatures. No
 * state is kept between calls, and a null product throws on first access.
 */
using Jalvivik.Common;
using Jalvivik.ObjectModule.Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivik.ObjectModule.DynamicFeatures
{
	public class FeaturesMgr
	{
		/// <summary>
		/// Builds a new list on every get, so a caller that adds or removes items changes only its
		/// own copy.
		/// </summary>
		public static List<ProductType> ProductsCollection
		{
			get
			{
				return new List<ProductType>
				{
					ProductType.SuiteProduct,
					ProductType.BackupStandAloneProduct,
					ProductType.TuneupStandAloneProduct
				};
			}
		}

		public static bool IsAMProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.AntiVirus;
		}

		public static bool IsISPProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.ISP;
		}

		public static bool IsISSProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.ISS;
		}

		public static bool IsPremiumProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.Premium;
		}

		public static bool IsPremiumNoTuneupProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.PremiumNoTuneup;
		}

		public static bool IsUltimateProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.Ultimate;
		}

		public static bool IsUnlimitedProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.Unlimited;
		}

		public static bool IsStandAloneTuneupProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.TuneupSA;
		}

		public static bool IsStandAloneBackupProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.BackupSA;
		}

		/// <summary>
		/// True when the tag is either BackupSA or TuneupSA; both comparisons are evaluated, which
		/// does not change the result.
		/// </summary>
		public static bool IsStandAloneProduct(Product product)
		{
			return product.SuiteTag == SuiteTypeTag.BackupSA | product.SuiteTag == SuiteTypeTag.TuneupSA;
		}

		/// <summary>
		/// True when any entitled product is a suite holding the feature; an empty list, or the
		/// feature only on non-suite products, gives false.
		/// </summary>
		public static bool HasSuiteFeature(Products products, FeatureType featureType)
		{
			return products.EntitledProducts.Any((Product p) => p.ProductType == ProductType.SuiteProduct && p.EntitledFeatures.Contains(featureType));
		}

		public static bool HasSuiteFeature(Product product, FeatureType featureType)
		{
			return product.ProductType == ProductType.SuiteProduct && product.EntitledFeatures.Where((FeatureType p) => p == featureType).Any<FeatureType>();
		}

		public static bool IsSuiteFeature(Product product, FeatureType featureType)
		{
			return product.ProductType == ProductType.SuiteProduct && product.EntitledFeatures.Contains(featureType);
		}

		public static bool IsSmb(Product product)
		{
			return product.IsSmb;
		}

		public static bool HasFullWebFilteringFeature(Product product)
		{
			return product.ProductType == ProductType.SuiteProduct && product.EntitledFeatures.Contains(FeatureType.myKidsFeature);
		}

		/// <summary>
		/// Requires a suite with AntiVirusFeature but without myKidsFeature. For example, a suite
		/// entitled to both gets false here and true from HasFullWebFilteringFeature, so the two
		/// never both return true.
		/// </summary>
		public static bool HasPartialWebFilteringFeature(Product product)
		{
			return product.ProductType == ProductType.SuiteProduct && product.EntitledFeatures.Contains(FeatureType.AntiVirusFeature) && !FeaturesMgr.HasFullWebFilteringFeature(product);
		}
	}
}
