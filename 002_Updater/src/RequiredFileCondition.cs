using System.Diagnostics;
using System.IO;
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
        /// Name overrides ICondition.Name; the file path and version are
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

        #region IsSatisfied

        /// <summary>
        /// TRUE if RequiredFilePath exists and its file version is at least RequiredVersion.
        /// </summary>
        internal override bool IsSatisfied
        {
            get
            {
                if (!File.Exists(RequiredFilePath))
                {
                    return false;
                }
                if (RequiredVersion == null)
                {
                    return true;
                }
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(RequiredFilePath);
                var fileVersion = new Product.VersionNumber(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
                return Product.CompareVersions(fileVersion, RequiredVersion) >= 0;
            }
        }
        #endregion
    }
}
