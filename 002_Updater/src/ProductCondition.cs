using System;
using System.Linq;
using System.Xml.Serialization;
using Product = ProductInfo.Product;

namespace Updater
{
    /// <summary>
    /// A condition tests that a certain product is installed.
    /// </summary>
    public class ProductCondition : ICondition
    {
        #region Name

        public override string Name { get; set; }
        #endregion

        #region IsSatisfied

        /// <summary>
        /// TRUE if a product with the required GUID is installed.
        /// </summary>
        /// <returns>Returns true if the condition is met</returns>
        internal override bool IsSatisfied
        {
            // SingleOrDefault throws, rather than picking one, when more than one installed
            // product shares the upgrade GUID.
            get
            {
                // Test if the product exists
                var existingProduct = Product.GetAllProducts().SingleOrDefault(p => p.UpgradeUid == ProductGUID);
                if (existingProduct == null)
                {
                    return TrueIfMissing;
                }

                var existingVersion = existingProduct.InstalledProductVersion;
                if (existingVersion == null)
                {
                    return TrueIfMissing;
                }

                // Test to see if it is hidden
                if (existingProduct.Hidden)
                {
                    // A hidden product is treated like a missing one; only a visible product
                    // reaches the installed check.
                    return TrueIfMissing;
                }

                return existingVersion.IsInstalled;
            }
        }
        #endregion

        #region GUID

        /// <summary> See <see cref="ICondition"/> </summary>
        public Guid ProductGUID { get; set; }
        #endregion

        #region TrueIfMissing

        /// <summary>
        /// Result when the product is absent, has no installed version, or is hidden.
        /// </summary>
        public bool TrueIfMissing { get; set; }
        #endregion
    }
}
