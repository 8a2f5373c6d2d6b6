/*
 * Holds the Amazon S3-specific destination settings on top of the shared S3 settings view model.
 * Each property reads a value from the _backupDestBuffer settings dictionary, falling back to a
 * default, and its setter writes and raises change notifications only when the value differs.
 * Validation applies S3 bucket naming rules in a fixed order and skips the access and secret key
 * checks when EC2 IAM role credentials are chosen. SyncSettingsToDestination copies the base
 * settings and then these values into any given destination, which the configuration window uses
 * on a copy when testing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Amazon;
using Amazon.S3;
using SQLBackupMaster.Common;
using SQLBackupMaster.Common.Utility;
using SQLBackupMaster.Data;
using SQLBackupMaster.Plugin.Core;
using SQLBackupMaster.Plugin.S3Base;
using SQLBackupMaster.Plugin.UI;
using Telerik.Windows.Controls;

namespace SQLBackupMaster.Plugin.AmazonS3Destination;

public class ViewModelAmazonS3Settings : ViewModelS3SettingsCommon
{
    public ViewModelAmazonS3Settings(BackupDestination dest) : base(dest)
    {
    }

    /// <summary>
    /// A new list is built on every read and offers four storage classes.
    /// </summary>
    public List<S3StorageClass> S3StorageClasses => new List<S3StorageClass>
    {
        S3StorageClass.Standard, S3StorageClass.ReducedRedundancy,
        S3StorageClass.StandardInfrequentAccess,
        S3StorageClass.OneZoneInfrequentAccess
    };

    public override string ConfigPreview => $"s3://{Bucket}/";

    /// <summary>
    /// This property has no setter of its own, so the UseEc2IamRoleCredentials setter raises its
    /// change notification to keep the two in step.
    /// </summary>
    public bool NotUseEc2IamRoleCredentials => !UseEc2IamRoleCredentials;

    public bool UseEc2IamRoleCredentials
    {
        get { return _backupDestBuffer.GetSettingOrDefault(nameof(UseEc2IamRoleCredentials), false); }

        set
        {
            // Comparing with the current value first avoids rewriting the dictionary and sending a
            // notification when nothing changed.
            if (value != UseEc2IamRoleCredentials)
            {
                _backupDestBuffer.Settings[nameof(UseEc2IamRoleCredentials)] = value;
                OnPropertyChanged(nameof(UseEc2IamRoleCredentials));
                OnPropertyChanged(nameof(NotUseEc2IamRoleCredentials));
            }
        }
    }

    public bool UseServerSideEncryption
    {
        get { return _backupDestBuffer.GetSettingOrDefault(nameof(UseServerSideEncryption), false); }
        set
        {
            if (value != UseServerSideEncryption)
            {
                _backupDestBuffer.Settings[nameof(UseServerSideEncryption)] = value;
                OnPropertyChanged(nameof(UseServerSideEncryption));
            }
        }
    }

    public bool UseTransferAcceleration
    {
        get { return _backupDestBuffer.GetSettingOrDefault(nameof(UseTransferAcceleration), false); }
        set
        {
            if (value != UseTransferAcceleration)
            {
                _backupDestBuffer.Settings[nameof(UseTransferAcceleration)] = value;
                OnPropertyChanged(nameof(UseTransferAcceleration));
            }
        }
    }

    public bool EnableMD5Streams
    {
        // Unlike the other flags, this one defaults to true when no value has been stored.
        get { return _backupDestBuffer.GetSettingOrDefault(nameof(EnableMD5Streams), true); }
        set
        {
            if (value != EnableMD5Streams)
            {
                _backupDestBuffer.Settings[nameof(EnableMD5Streams)] = value;
                OnPropertyChanged(nameof(EnableMD5Streams));
            }
        }
    }

    public bool GovCloudAccount
    {
        get { return _backupDestBuffer.GetSettingOrDefault(nameof(GovCloudAccount), false); }
        set
        {
            if (value != GovCloudAccount)
            {
                _backupDestBuffer.Settings[nameof(GovCloudAccount)] = value;
                OnPropertyChanged(nameof(GovCloudAccount));
            }
        }
    }

    public decimal ConcurrentRequests
    {
        get
        {
            return _backupDestBuffer.GetSettingOrDefault(nameof(ConcurrentRequests),
                S3SessionBase.DefaultConcurrentRequests);
        }
        set
        {
            if (value != ConcurrentRequests)
            {
                // The value is clamped to the range 1 to 999, so an entry of 0 is stored as 1 and
                // 1500 is stored as 999.
                _backupDestBuffer.Settings[nameof(ConcurrentRequests)] =
                    LanguageUtils.Clamp(value, 1m, 999m);
                OnPropertyChanged(nameof(ConcurrentRequests));
            }
        }
    }

    public S3StorageClass StorageClass
    {
        get
        {
            // The class is stored as its string form and rebuilt on each read, with Standard as
            // the default.
            return new S3StorageClass(
                _backupDestBuffer.GetSettingOrDefault(nameof(StorageClass), S3StorageClass.Standard.ToString()));
        }

        set
        {
            if (value != StorageClass)
            {
                _backupDestBuffer.Settings[nameof(StorageClass)] = value.ToString();
                OnPropertyChanged(nameof(StorageClass));
            }
        }
    }

    /// <summary>
    /// The checks run in order, and the first failing rule sets sErrMsg so later rules are skipped.
    /// For example, "ab" fails the length rule, while "my..bucket" passes the first- and
    /// last-character rules and fails the double-period rule.
    /// </summary>
    protected override bool ValidateBucketName(out string? sErrMsg)
    {
        sErrMsg = null;

        if (string.IsNullOrWhiteSpace(Bucket))
        {
            sErrMsg = "Bucket_Name_Is_Empty";
        }
        else
        {
            var len = Bucket.Length;
            if (len is < 3 or > 63)
            {
                sErrMsg = "Bucket_Name_Length_3_63";
            }
            else if (!char.IsLetterOrDigit(Bucket.First()))
            {
                sErrMsg = "Bucket_Name_Must_Begin_With_Letter_Or_Num";
            }
            else if (!char.IsLetterOrDigit(Bucket.Last()))
            {
                sErrMsg = "Bucket_Name_Must_End_With_Letter_Or_Num";
            }
            else if (Bucket.Contains(".."))
            {
                sErrMsg = "Bucket_Name_Cant_Have_Double_Period";
            }
            else if (Bucket.Contains(".-"))
            {
                sErrMsg = "Bucket_Name_Cant_Have_Hyphen_Period_Together";
            }
            else if (Bucket.Last() == '-')
            {
                sErrMsg = "Bucket_Name_Cant_Have_Hyphen_At_End";
            }
        }

        // Returns true only when no rule has set a message.
        return string.IsNullOrEmpty(sErrMsg);
    }

    protected override bool ValidateAccessKey(out string? sErrMsg)
    {
        sErrMsg = null;
        // With role credentials no key is required, so the method returns true without calling the
        // base check and sErrMsg stays null.
        return UseEc2IamRoleCredentials || base.ValidateAccessKey(out sErrMsg);
    }

    protected override bool ValidateSecretKey(out string? sErrMsg)
    {
        sErrMsg = null;
        return UseEc2IamRoleCredentials || base.ValidateSecretKey(out sErrMsg);
    }

    public override void SyncSettingsToDestination(BackupDestination dest)
    {
        // The base settings are copied first, then these values are read through their getters, so
        // defaults are written out explicitly. For example, EnableMD5Streams is stored as true
        // even if it was never set.
        base.SyncSettingsToDestination(dest);

        dest.Settings[nameof(UseEc2IamRoleCredentials)] = UseEc2IamRoleCredentials;
        dest.Settings[nameof(UseServerSideEncryption)] = UseServerSideEncryption;
        dest.Settings[nameof(UseTransferAcceleration)] = UseTransferAcceleration;
        dest.Settings[nameof(GovCloudAccount)] = GovCloudAccount;
        dest.Settings[nameof(ConcurrentRequests)] = ConcurrentRequests;
        dest.Settings[nameof(EnableMD5Streams)] = EnableMD5Streams;
        // Written as a string, which is the form the StorageClass getter expects to read back.
        dest.Settings[nameof(StorageClass)] = StorageClass.ToString();
    }
}
