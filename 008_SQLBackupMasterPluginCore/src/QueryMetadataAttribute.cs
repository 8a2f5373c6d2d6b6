/*
 * Declares a MEF export attribute for destination plugin classes: a class marked with it is
 * exported under the IDestinationPlugin contract, and because of MetadataAttribute its public
 * properties are published as export metadata that can be read without creating the plugin. Each
 * property is a plain backing-field pair except ImagePath, which resolves its stored value against
 * the plugin images folder.
 */
using System;
using System.ComponentModel.Composition;
using SQLBackupMaster.Data;
using System.IO;

namespace SQLBackupMaster.Plugin.Core
{
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class QueryMetadataAttribute : ExportAttribute
    {
        public QueryMetadataAttribute() : base(typeof(IDestinationPlugin))
        {
        }

        private string imagePath = String.Empty;
        public string ImagePath
        {
            get
            {
                // Path.Combine joins the stored name to GlobalStrings.PluginImagesFolder, so
                // "ftp.png" becomes that folder plus "ftp.png"; the unset empty value yields the
                // folder itself, and a rooted value replaces the folder.
                return Path.Combine(GlobalStrings.PluginImagesFolder, imagePath);
            }
            set
            {
                imagePath = value;
            }
        }

        private string id = String.Empty;
        public string ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        private string description = String.Empty;
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        /// <summary>
        /// Left at its default, so a plugin that sets nothing gets the LicenseType value zero.
        /// </summary>
        private LicenseType minLicenseType;
        public LicenseType MinLicenseType
        {
            get
            {
                return minLicenseType;
            }
            set
            {
                minLicenseType = value;
            }
        }

        private int sortIndex = 1;
        public int SortIndex
        {
            get
            {
                return sortIndex;
            }
            set
            {
                sortIndex = value;
            }
        }

        private bool requiresAuth = false;
        public bool RequiresAuth
        {
            get
            {
                return requiresAuth;
            }
            set
            {
                requiresAuth = value;
            }
        }

        private string category = "Other";
        public string Category
        {
            get
            {
                return category;
            }
            set
            {
                category = value;
            }
        }
    }
}
