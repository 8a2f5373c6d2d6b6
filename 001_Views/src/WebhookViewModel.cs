using CommunityToolkit.Mvvm.ComponentModel;
using SQLBackupMaster.Data;

/// <summary>
/// Edits a Webhook in place for the webhook editor; the caller hands in a copy when Cancel must
/// leave its webhook as it was.
/// </summary>
public sealed class WebhookViewModel : ObservableObject
{
    private readonly Webhook webhook;

    public WebhookViewModel(Webhook webhook)
    {
        this.webhook = webhook;
    }

    public string Name
    {
        get => webhook.Name;
        set => SetProperty(webhook.Name, value, webhook, (w, v) => w.Name = v);
    }

    public string Url
    {
        get => webhook.Url;
        set => SetProperty(webhook.Url, value, webhook, (w, v) => w.Url = v);
    }

    /// <summary>
    /// The JSON posted; %JOBNAME%, %STATUS%, %DATE% and %BACKUPTYPE% are filled in when it is sent.
    /// </summary>
    public string Payload
    {
        get => webhook.Payload;
        set => SetProperty(webhook.Payload, value, webhook, (w, v) => w.Payload = v);
    }

    /// <summary>
    /// Extra request headers, "Name: value" one a line.
    /// </summary>
    public string CustomHeaders
    {
        get => webhook.CustomHeaders;
        set => SetProperty(webhook.CustomHeaders, value, webhook, (w, v) => w.CustomHeaders = v);
    }
}
