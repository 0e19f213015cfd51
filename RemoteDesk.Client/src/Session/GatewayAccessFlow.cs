using System.Windows;
using RemoteDesk.Client.Services;
using RemoteDesk.Shared.Gateway;

namespace RemoteDesk.Client.Session;

/// <summary>
/// Before a connect to an all-digit ID or a gateway address: asks the hub whether the ID is an
/// organisation gateway and, if so, whether this viewer may reach it, prompting for the
/// credential the gateway asks for.
/// </summary>
public static class GatewayAccessFlow
{
    public enum Outcome
    {
        /// <summary>Go on with the connect; the list (if any) is the gateway's answer.</summary>
        Proceed,
        /// <summary>The gateway refused, or the user cancelled; the message was already shown.</summary>
        Stop,
        /// <summary>The ID is not a gateway (or the hub does not know gateways): connect as a normal ID.</summary>
        NotGateway,
    }

    public static async Task<(Outcome Outcome, GatewayClientList? List)> RunAsync(
        Window owner, RendezvousClient client, string gatewayId, int ext)
    {
        var list = await client.GetGatewayClientsAsync(gatewayId);
        if (list == null || !list.IsGateway) return (Outcome.NotGateway, null);

        const string title = "درگاهِ سازمان";
        while (true)
        {
            switch (list.Status)
            {
                case GatewayAccessStatus.Allowed:
                case GatewayAccessStatus.ApprovalOnConnect:
                    return (Outcome.Proceed, list);

                case GatewayAccessStatus.NeedCredential:
                    var prompt = string.IsNullOrWhiteSpace(list.Message)
                        ? $"«{list.GatewayName}» برای دسترسی {KindsText(list.CredentialKinds)} می\u200Cخواهد:"
                        : list.Message;
                    var credential = InputDialog.ShowPassword(owner, title, prompt);
                    if (string.IsNullOrEmpty(credential)) return (Outcome.Stop, null);
                    // A wrong credential comes back as NeedCredential again, with the gateway's message.
                    var next = await client.QueryGatewayAccessAsync(gatewayId, ext, credential);
                    if (next == null)
                    {
                        MessageBox.Show(owner, "درگاه پاسخ نداد. دوباره تلاش کنید.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return (Outcome.Stop, null);
                    }
                    list = next;
                    break;

                case GatewayAccessStatus.PendingApproval:
                    MessageBox.Show(owner, Or(list.Message, "درخواستِ دسترسیِ شما برای انفورماتیکِ سازمان فرستاده شد. پس از تأیید دوباره وصل شوید."),
                        title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return (Outcome.Stop, null);

                case GatewayAccessStatus.Locked:
                    MessageBox.Show(owner, Or(list.Message, "به\u200Cخاطرِ تلاش\u200Cهای نادرست، دسترسی به این درگاه موقتاً بسته است."),
                        title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return (Outcome.Stop, null);

                default:
                    MessageBox.Show(owner, Or(list.Message, $"«{list.GatewayName}» اجازه\u200Cی دسترسی نداد."),
                        title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return (Outcome.Stop, null);
            }
        }
    }

    private static string Or(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text;

    private static string KindsText(string[]? kinds)
    {
        var names = (kinds ?? Array.Empty<string>()).Select(k => k switch
        {
            GatewayCredentialKind.Totp => "کدِ برنامه\u200Cی احرازِ هویت",
            GatewayCredentialKind.TempCode => "کدِ موقت از انفورماتیک",
            _ => "رمزِ عبورِ درگاه",
        }).Distinct().ToList();
        return names.Count == 0 ? "رمزِ عبورِ درگاه" : string.Join(" یا ", names);
    }
}
