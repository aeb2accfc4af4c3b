using System.Xml.Serialization;
using Product = ProductInfo.Product;

namespace Updater
{
    /// <summary>
    /// A condition that tests if the file specified in the RequiredFilePath exists and is
    /// greater than or equal to the required version.
    /// </summary>
    public class RequiredFileCondition : ICondition
    {
        #region Name

        /// <summary>
        /// Name is the only ICondition member this class overrides; the file path and version are
        /// plain settable properties with no check on assignment.
        /// </summary>
        public override string Name { get; set; }
        #endregion

        #region RequiredFilePath

        /// <summary>
        /// The path to the file that may or may not exist.
        /// </summary>
        public string RequiredFilePath { get; set; }
        #endregion

        #region RequiredVersion

        /// <summary>
        /// If RequiredFilePath exists, the file's version must be >= this version (if
        /// specified).
        /// </summary>
        public Product.VersionNumber RequiredVersion { get; set; }
        #endregion
    }
}
