/*
 * Wraps a NameValue model for binding: reads pass straight through, and writes go through
 * ObservableObject.SetProperty, which compares values, assigns via the callback and raises change
 * notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SQLBackupMaster.Data;

public sealed class NameValueViewModel : ObservableObject
{
    private readonly NameValue nameValue;

    public NameValueViewModel(NameValue nameValue)
    {
        this.nameValue = nameValue;
    }

    public string Name
    {
        get => this.nameValue.Name;
        // The comparison uses the untrimmed input, so " a" over "a" counts as a change and stores
        // "a".
        set => this.SetProperty(
            this.nameValue.Name,
            value,
            this.nameValue,
            (a, b) => a.Name = b.Trim());
    }

    public string Value
    {
        get => this.nameValue.Value;
        set => this.SetProperty(
            this.nameValue.Value,
            value,
            this.nameValue,
            (a, b) => a.Value = b.Trim());
    }
}
