/*
 * Handles the overlay window's secondary panels: the About panel, the help panel's backdrop and
 * sidebar, the license panel, the playlist backdrop and right-edge reveal, subtitle tooltip
 * placement and playlist auto-scroll. Controls are looked up by name with FindControl, and any
 * lookup that returns null is skipped on its own. The license flow starts in
 * ShowActivationWindowAsync, which takes the license modal key, fills the panel from a
 * LicenseStatus through PopulateActivationPanel and returns a task. CloseLicensePanel completes
 * that task. The validate handler either activates a typed key or rechecks the license, then
 * closes the panel or refills it. Shared state lives in fields: the populated flag for About, the
 * pending task source, the retry-mode flag, the open-tooltip marker and the selection-update flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.VisualTree;
using NordaFen.Services;
using NordaFen.ViewModels;
using NordaFen.Models;

namespace NordaFen.Views;

/// <summary>
/// Code-behind de la fenêtre overlay unifiée.
/// Gère : 3 états (IDLE/PLAYING_WITH_SUBS/PLAYING_NO_SUBS), minimap playlist,
/// vitesse de lecture, fullscreen, tooltips click (mot + phrase),
/// popup langue, drag par le haut.
/// </summary>
public partial class OverlayWindow : Window, INotifyPropertyChanged
{
    // ---------------------------------------------------------------------------
    //  « À propos » — populated lazily on first open of the AboutPanel so the
    //  scrollable credit list isn't built eagerly. Version comes from the
    //  assembly metadata; links open in Process.
    // ---------------------------------------------------------------------------

    private readonly List<CreditEntry> _aboutCredits = [];

    /// <summary>
    /// Remplit le panneau « À propos » (numéro de version + liste des crédits)
    /// la première fois qu'il s'ouvre — et pas avant.
    /// </summary>
    private void EnsureAboutPanelPopulated()
    {
        // The flag is set before any lookups, so every later open skips this method even if a
        // named control was not found this time.
        if (_aboutPanelPopulated) return;
        _aboutPanelPopulated = true;

        var versionText = this.FindControl<TextBlock>("AboutVersionText");
        if (versionText != null)
        {
            // An assembly version can be null, so it falls back to 1.0.0, which still has the
            // three components that ToString(3) needs.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
                          ?? new Version(1, 0, 0);
            // 3 numbers (V2.1.0), not 4 — the 4th revision field is a packaging artifact, not meant to
            // be shown as a version number to the end-user.
            versionText.Text = "Version " + version.ToString(3);
        }

        // Credits are appended first and the list is bound afterwards; a plain List raises no
        // change notifications, so only entries present at binding time are shown.
        PopulateCredits();
        var list = this.FindControl<ItemsControl>("AboutCreditsList");
        if (list != null) list.ItemsSource = _aboutCredits;
    }

    /// <summary>
    /// Builds the fixed credit rows in display order, each with a name, a license label and a
    /// source link. Its only call is behind the populated flag, because a second call would append
    /// every entry again.
    /// </summary>
    private void PopulateCredits()
    {
        // The local helper captures _aboutCredits, so each call adds one CreditEntry to the shared
        // list.
        void Add(string name, string licenseName, string url)
            => _aboutCredits.Add(new CreditEntry { Name = name, LicenseName = licenseName, SourceUrl = url });
        Add("faster-whisper", "MIT", "https://github.com/SYSTRAN/faster-whisper");
        Add("CTranslate2", "MIT", "https://github.com/OpenNMT/CTranslate2");
        Add("Argos Translate", "MIT / CC0", "https://github.com/argosopentech/argos-translate");
        Add("Piper", "MIT", "https://github.com/rhasspy/piper/releases/tag/2023.11.14-2");
        Add("FFmpeg / FFprobe", "LGPL", "https://github.com/BtbN/FFmpeg-Builds");
        Add("Avalonia UI", "MIT", "https://github.com/AvaloniaUI/Avalonia");
        Add("SubtitlesParserV2", "LGPL-3.0", "https://github.com/kitsumed/SubtitlesParserV2");
        Add("LibVLCSharp / LibVLC", "LGPL-2.1", "https://code.videolan.org/videolan/vlc");
        Add("FastAPI", "MIT", "https://github.com/fastapi/fastapi");
        Add("Uvicorn", "BSD-3-Clause", "https://github.com/encode/uvicorn");
        Add("Pydantic", "Apache 2.0", "https://github.com/pydantic/pydantic");
        Add("PyInstaller", "GPLv2 (exception bootloader)", "https://github.com/pyinstaller/pyinstaller");
        Add("Phosphor Icons", "MIT", "https://github.com/phosphor-icons/phosphor-icons");
        Add("Inter, JetBrains Mono, Manrope", "SIL Open Font License 1.1", "https://scripts.sil.org/OFL");
        Add("Modèles Argos en_de, en_es, en_it", "Apache 2.0", "https://github.com/stanfordnlp/stanza");
        Add("Modèles Argos en_pt, en_fr, fr_en, ja_en — OPUS-MT (Jörg Tiedemann, Santhosh Thottingal)", "CC-BY 4.0",
            "https://github.com/argosopentech/argos-translate");
        Add("Voix en_US-bryce-medium", "Domaine public", "https://brycebeattie.com/files/tts/");
        Add("Voix es_MX-ald-medium", "Unlicense",
            "https://huggingface.co/datasets/rmcpantoja/Ald_Mexican_Spanish_speech_dataset");
        Add("Voix de_DE-thorsten-medium", "CC0", "https://github.com/thorstenMueller/Thorsten-Voice");
        Add(
            "Voix fr_FR-siwis-medium — SIWIS French Speech Synthesis Database (University of Edinburgh)",
            "CC-BY 4.0", "https://datashare.is.ed.ac.uk/handle/10283/2353");
        Add("Voix it_IT-serena-medium", "CC-BY 4.0", "https://huggingface.co/datasets/committa/serena-synthetic-it-27h");
        Add("Sprite Fright — Blender Studio", "CC BY 4.0", "https://studio.blender.org/films/sprite-fright/");
        Add("Sintel — Blender Foundation", "CC BY 3.0", "https://durian.blender.org");
        Add("Agent 327: Operation Barbershop — Blender Studio", "CC BY-ND 4.0", "https://studio.blender.org/films/agent-327/");
    }

    /// <summary>Ouvre la source officielle de la dépendance (lien de la ligne cliquée).</summary>
    private void OnAboutCreditLinkClick(object? sender, RoutedEventArgs e)
    {
        // The item template gives each row's button its CreditEntry as DataContext; any other
        // sender or data context is ignored.
        if (sender is Button btn && btn.DataContext is CreditEntry entry)
            OpenLink(entry.SourceUrl);
    }

    /// <summary>Ouvre n'importe quelle URL non vide avec le navigateur par défaut.</summary>
    private void OpenLink(string url)
    {
        // A blank URL does nothing. UseShellExecute hands the URL to the OS default handler, and
        // any launch exception is ignored, so the click simply has no effect.
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Ouvre le fichier THIRD-PARTY-LICENSES.txt embarqué avec l'application dans l'éditeur par défaut.</summary>
    private void OnOpenLicensesFileClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The file is looked up next to the application binaries; if it is absent, nothing
            // happens.
            string path = Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-LICENSES.txt");
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    // ── HELP panel: clic sur le voile → fermeture ───────────────────────────────────────────

    private void OnHelpScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on the dimmed backdrop reuses the close-button handler with the same sender.
        OnCloseHelpClick(sender, new RoutedEventArgs());
    }

    // ── LICENSE panel: affichage de l'état, activation d'une clé ─────────────────────────────

    /// <summary>Ouvre le panneau de licence avec l'état donné ; la tâche se termine à sa fermeture.</summary>
    public Task ShowActivationWindowAsync(LicenseStatus status)
    {
        // The modal key is taken before the topmost state is synced, so the sync sees the license
        // modal as active. The panel is filled before it is shown, so it never appears with the
        // previous state's content.
        ModalCoordinator.ForceAcquire(ModalCoordinator.Keys.License);
        SyncOverlayTopmostWithModalState();
        PopulateActivationPanel(status);

        var scrim = this.FindControl<Border>("LicenseScrim");
        var panel = this.FindControl<Border>("LicensePanel");
        AdjustLicensePanel(ClientSize);
        ShowModal(scrim, panel);
        // Auto-hide is stopped and the controls are shown for as long as the panel is open;
        // CloseLicensePanel restarts the timer in fullscreen playback.
        _hideTimer.Stop();
        ShowControls();

        // Each opening creates a new task source, and the returned task completes only when
        // CloseLicensePanel calls TrySetResult.
        _licenseTcs = new TaskCompletionSource();
        return _licenseTcs.Task;
    }

    /// <summary>Remplit le panneau de licence (badge, textes, puces, bandeau du bas) selon l'état.</summary>
    private void PopulateActivationPanel(LicenseStatus status)
    {
        var headerBadge = this.FindControl<Border>("LicenseHeaderBadge");
        var headerIcon = this.FindControl<ContentControl>("LicenseHeaderIcon");
        var bodyBadge = this.FindControl<Border>("LicenseBodyBadge");
        var bodyNumber = this.FindControl<TextBlock>("LicenseBodyNumber");
        var bodyIcon = this.FindControl<ContentControl>("LicenseBodyIcon");
        var titleText = this.FindControl<TextBlock>("LicenseTitleText");
        var messageText = this.FindControl<TextBlock>("LicenseMessageText");
        var errorText = this.FindControl<TextBlock>("LicenseErrorText");
        var actionErrorText = this.FindControl<TextBlock>("LicenseActionErrorText");
        var keyBox = this.FindControl<TextBox>("LicenseKeyBox");
        var infoChips = this.FindControl<Border>("LicenseInfoChips");
        var planText = this.FindControl<TextBlock>("LicensePlanText");
        var statusDot = this.FindControl<Border>("LicenseStatusDot");
        var statusText = this.FindControl<TextBlock>("LicenseStatusText");
        var keySection = this.FindControl<StackPanel>("LicenseKeySection");
        var buyLink = this.FindControl<Button>("LicenseBuyLink");
        var validateButton = this.FindControl<Button>("LicenseValidateButton");
        var bottomBanner = this.FindControl<Border>("LicenseBottomBanner");
        var bannerIcon = this.FindControl<TextBlock>("LicenseBannerIcon");
        var bannerText = this.FindControl<TextBlock>("LicenseBannerText");

        // Defaults are icon instead of day count, chips hidden, key section and buy link shown,
        // and no retry mode; each state below overrides only what differs. Every string is
        // assigned in every branch.
        string badgeColor, iconKey, title, message, bannerBackground, bannerForeground, bannerMessage, bannerGlyph;
        bool showChips = false;
        bool showKeySection = true;
        bool showBuyLink = true;
        bool retryMode = false;
        bool showDayCount = false;
        string planLabel = "";
        string statusLabel = "";
        string statusColor = "#22C55E";
        string dayCountText = "";

        switch (status.State)
        {
            // Trial shows the day count in the body badge. The plural suffixes apply only above 1,
            // so 3 gives "3 jours restants", while 1 and 0 keep the singular.
            case LicenseState.Trial:
                badgeColor = "#1A5B7CFA";
                iconKey = "IconLock";
                showDayCount = true;
                dayCountText = status.TrialDaysLeft.ToString();
                title = $"Essai gratuit — {status.TrialDaysLeft} jour{(status.TrialDaysLeft > 1 ? "s" : "")} restant{(status.TrialDaysLeft > 1 ? "s" : "")}";
                message = "Toutes les fonctionnalités sont débloquées pendant votre essai. Vous pouvez activer une licence dès maintenant si vous l'avez déjà achetée — elle prendra le relais automatiquement à la fin de l'essai.";
                bannerBackground = "#142563EB";
                bannerForeground = "#93C5FD";
                bannerGlyph = "ℹ";
                bannerMessage = "À la fin de l'essai, une licence sera nécessaire pour continuer à utiliser la transcription, la traduction et le doublage.";
                break;

            case LicenseState.Licensed:
                // The offline warning applies only to non-lifetime licenses that report
                // OfflineDaysRemaining. A lifetime license always gets the green badge, check icon
                // and success banner.
                bool offlineWarning = !status.IsLifetime && status.OfflineDaysRemaining.HasValue;
                badgeColor = offlineWarning ? "#1AF59E0B" : "#1A22C55E";
                iconKey = offlineWarning ? "IconWarning" : "IconCheckBold";
                planLabel = status.IsLifetime ? "Licence à vie" : "Abonnement mensuel";
                statusLabel = "Actif";
                statusColor = offlineWarning ? "#F59E0B" : "#22C55E";
                title = status.IsLifetime ? "Licence à vie active" : "Abonnement actif";
                message = status.IsLifetime
                    ? "Merci ! Votre licence est active, sans limite de durée. Vous profitez de toutes les fonctionnalités."
                    : "Merci ! Votre abonnement est actif et se renouvelle automatiquement. Vous profitez de toutes les fonctionnalités.";
                showChips = true;
                showKeySection = false;
                showBuyLink = false;
                if (offlineWarning)
                {
                    // The value is known to be present because offlineWarning required HasValue.
                    // Zero or fewer days gives the message without a count; 2 gives "d'ici 2
                    // jours".
                    int offlineDays = status.OfflineDaysRemaining!.Value;
                    bannerBackground = "#14F59E0B";
                    bannerForeground = "#FCD34D";
                    bannerGlyph = "⚠";
                    bannerMessage = offlineDays <= 0
                        ? "Impossible de confirmer votre abonnement en ligne depuis un moment — reconnectez-vous dès que possible pour qu'il reste actif. Rien à faire si vous avez internet : la vérification se fera automatiquement."
                        : $"Impossible de confirmer votre abonnement en ligne depuis un moment — reconnectez-vous d'ici {offlineDays} jour{(offlineDays > 1 ? "s" : "")} pour qu'il reste actif. Rien à faire si vous avez internet : la vérification se fera automatiquement.";
                }
                else
                {
                    bannerBackground = "#1422C55E";
                    bannerForeground = "#86EFAC";
                    bannerGlyph = "✓";
                    bannerMessage = status.IsLifetime
                        ? "Aucune action nécessaire — cette licence n'expire jamais."
                        : "Votre abonnement se renouvelle automatiquement ; vous serez prévenu ici en cas de souci de paiement.";
                }
                break;

            // Key entry is hidden here, but retry mode keeps the validate button visible with a
            // retry label. Because the key box is cleared below, a click reaches the empty-key
            // branch of OnLicenseValidateClick and rechecks online.
            case LicenseState.OfflineGraceExpired:
                badgeColor = "#1AF59E0B";
                iconKey = "IconWarning";
                planLabel = status.IsLifetime ? "Licence à vie" : "Abonnement mensuel";
                statusLabel = "Reconnexion requise";
                statusColor = "#F59E0B";
                title = "Reconnexion nécessaire";
                message = "Votre abonnement est toujours actif — nous n'avons simplement pas pu le reconfirmer en ligne depuis trop longtemps. Reconnectez-vous à internet : la vérification se refera automatiquement, sans qu'il soit nécessaire de ressaisir votre clé.";
                showChips = true;
                showKeySection = false;
                showBuyLink = false;
                retryMode = true;
                bannerBackground = "#14F59E0B";
                bannerForeground = "#FCD34D";
                bannerGlyph = "⚠";
                bannerMessage = "Déjà reconnecté ? Cliquez sur « Réessayer maintenant » pour ne pas attendre la prochaine vérification automatique.";
                break;

            // An expired subscription keeps the default key section and buy link, so a new key can
            // be entered, and it also shows the plan and status chips.
            case LicenseState.LicenseExpired:
                badgeColor = "#1AF59E0B";
                iconKey = "IconWarning";
                planLabel = status.IsLifetime ? "Licence à vie" : "Abonnement mensuel";
                statusLabel = "Expiré";
                statusColor = "#F59E0B";
                title = "Abonnement terminé";
                message = "Votre abonnement n'est plus actif (résilié, échoué, ou remboursé). La lecture reste disponible ; la transcription, la traduction et le doublage audio sont désactivés tant qu'une licence active n'est pas renseignée.";
                showChips = true;
                bannerBackground = "#14F59E0B";
                bannerForeground = "#FCD34D";
                bannerGlyph = "⚠";
                bannerMessage = "Entrez une nouvelle clé ci-dessus pour réactiver toutes les fonctionnalités.";
                break;

            // Any other state is shown as an ended trial, with key entry and buy link visible.
            default:
                badgeColor = "#1AEF4444";
                iconKey = "IconLock";
                title = "Essai terminé";
                message = "Votre essai gratuit est maintenant terminé. Activez une licence pour continuer à profiter de la transcription, la traduction et le doublage.";
                bannerBackground = "#14EF4444";
                bannerForeground = "#FCA5A5";
                bannerGlyph = "⚠";
                bannerMessage = "Sans licence active, ces fonctionnalités restent indisponibles — le reste du lecteur fonctionne normalement.";
                break;
        }

        if (headerBadge != null)
            headerBadge.Background = new SolidColorBrush(Color.Parse(badgeColor));
        if (bodyBadge != null)
            bodyBadge.Background = new SolidColorBrush(Color.Parse(badgeColor));
        if (headerIcon != null)
        {
            // TryFindResource searches the resource scopes visible from the window; if the key is
            // not found, the content is set to null.
            this.TryFindResource(status.State == LicenseState.Trial ? "IconLock" : iconKey, out var headerIconResource);
            headerIcon.Content = headerIconResource;
        }

        // Exactly one of the number and the icon is visible: Trial shows the day count at size 24,
        // and every other state shows its icon at 26 by 26.
        if (bodyNumber != null) bodyNumber.IsVisible = showDayCount;
        if (bodyIcon != null) bodyIcon.IsVisible = !showDayCount;
        if (showDayCount)
        {
            if (bodyNumber != null)
            {
                bodyNumber.Text = dayCountText;
                bodyNumber.FontSize = 24;
            }
        }
        else
        {
            this.TryFindResource(iconKey, out var bodyIconResource);
            if (bodyIcon != null)
            {
                bodyIcon.Content = bodyIconResource;
                bodyIcon.Width = 26;
                bodyIcon.Height = 26;
            }
        }

        if (titleText != null) titleText.Text = title;
        if (messageText != null) messageText.Text = message;
        // Both error texts and the key box are cleared on each fill, so reopening, or refilling
        // after a failed recheck, starts without stale input or messages.
        if (errorText != null)
        {
            errorText.Text = "";
            errorText.IsVisible = false;
        }
        if (actionErrorText != null)
        {
            actionErrorText.Text = "";
            actionErrorText.IsVisible = false;
        }
        if (keyBox != null) keyBox.Text = "";

        if (infoChips != null) infoChips.IsVisible = showChips;
        if (planText != null) planText.Text = planLabel;
        if (statusText != null) statusText.Text = statusLabel;
        if (statusDot != null) statusDot.Background = new SolidColorBrush(Color.Parse(statusColor));
        if (keySection != null) keySection.IsVisible = showKeySection;
        if (buyLink != null) buyLink.IsVisible = showBuyLink;

        // The button shows for Trial, LicenseExpired and the default case as "Valider" and for
        // OfflineGraceExpired as the retry label; for Licensed it is hidden. The non-short-circuit
        // | gives the same result as || here.
        _licensePanelIsRetryMode = retryMode;
        if (validateButton != null)
        {
            validateButton.IsVisible = showKeySection | retryMode;
            validateButton.Content = retryMode ? "Réessayer maintenant" : "Valider";
        }

        if (bottomBanner != null)
            bottomBanner.Background = new SolidColorBrush(Color.Parse(bannerBackground));
        if (bannerIcon != null)
        {
            bannerIcon.Text = bannerGlyph;
            bannerIcon.Foreground = new SolidColorBrush(Color.Parse(bannerForeground));
        }
        if (bannerText != null)
        {
            bannerText.Text = bannerMessage;
            bannerText.Foreground = new SolidColorBrush(Color.Parse(bannerForeground));
        }

        // Rerun after the content is set, so the adjustment also happens when this method is
        // called alone, as after a failed recheck.
        AdjustLicensePanel(ClientSize);
    }

    /// <summary>Ouvre le panneau d'activation directement depuis le clic sur l'icône de licence (état en cache).</summary>
    private void OnLicenseInfoClick(object? sender, RoutedEventArgs e)
    {
        // Uses the status the view model already holds, without a network call; the returned task
        // is not awaited, so the click returns at once.
        if (_currentVm == null) return;
        ShowActivationWindowAsync(_currentVm.GetCurrentLicenseStatus());
    }

    /// <summary>Remplace un bouton par un spinner + voile pendant un appel réseau bref, puis le restaure.</summary>
    private static void SetButtonLoading(Button button, bool loading, string idleText)
    {
        // The button is disabled while loading so a second click cannot start another request.
        // While loading, the content becomes a small indeterminate bar and idleText is not used.
        if (button == null) return;
        button.IsEnabled = !loading;
        if (!loading)
        {
            button.Content = idleText;
            return;
        }
        button.Content = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 3,
            Width = 28,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.Parse("#40FFFFFF")),
        };
    }

    private async void OnLicenseValidateClick(object? sender, RoutedEventArgs e)
    {
        var input = this.FindControl<TextBox>("LicenseKeyBox");
        var errorText = this.FindControl<TextBlock>("LicenseErrorText");
        var actionErrorText = this.FindControl<TextBlock>("LicenseActionErrorText");
        var validateBtn = this.FindControl<Button>("LicenseValidateButton");

        if (errorText != null)
        {
            errorText.Text = "";
            errorText.IsVisible = false;
        }
        if (actionErrorText != null)
        {
            actionErrorText.Text = "";
            actionErrorText.IsVisible = false;
        }

        // A missing box or text counts as empty, and trimming makes whitespace-only input empty as
        // well.
        var key = input?.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(key))
        {
            // Sans clé saisie, le bouton sert à relancer la vérification réseau.
            if (_currentVm == null || _currentVm.IsPro)
            {
                // With no view model, or a license that is already pro, there is nothing to
                // recheck, so the panel just closes.
                CloseLicensePanel();
                return;
            }
            SetButtonLoading(validateBtn!, true, "");
            // Only IsPro from the recheck result decides the outcome. On failure the panel is
            // refilled from the fresh status, which also clears the error texts.
            bool ok = (await _currentVm.RecheckLicenseNowAsync()).IsPro;
            SetButtonLoading(validateBtn!, false, "Valider");
            if (ok)
                CloseLicensePanel();
            else
                PopulateActivationPanel(_currentVm.GetCurrentLicenseStatus());
            return;
        }

        // The typed key goes to ActivateLicenseAsync. On failure the panel is not refilled, so the
        // key stays in the box next to the error message.
        SetButtonLoading(validateBtn!, true, "");
        if (_currentVm == null) return;
        var (success, activationError) = await _currentVm.ActivateLicenseAsync(key);
        SetButtonLoading(validateBtn!, false, "Valider");

        // Success closes the panel, which also completes the task returned by
        // ShowActivationWindowAsync.
        if (success)
        {
            CloseLicensePanel();
            return;
        }

        if (actionErrorText != null)
        {
            // The failure reason comes back with the activation result, already worded for the
            // user (invalid key, unreachable server or empty field).
            actionErrorText.Text = activationError;
            actionErrorText.IsVisible = true;
        }
    }

    // ── LICENSE panel: buy link + close ──────────────────────────────────────────────────────

    private void OnLicenseBuyClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the purchase page through the shell; a failed launch is ignored.
            Process.Start(new ProcessStartInfo("https://media-player.example/#early-access") { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private void OnLicenseCloseClick(object? sender, RoutedEventArgs e)
    {
        // Every way of dismissing the panel ends in CloseLicensePanel, so the modal key is
        // released and the pending task completes.
        CloseLicensePanel();
    }

    private void CloseLicensePanel()
    {
        var scrim = this.FindControl<Border>("LicenseScrim");
        var panel = this.FindControl<Border>("LicensePanel");
        // Undoes the steps of ShowActivationWindowAsync: hide first, then release the modal key,
        // then resync topmost, so the sync sees no license modal.
        HideModal(scrim, panel);
        ModalCoordinator.Release(ModalCoordinator.Keys.License);
        SyncOverlayTopmostWithModalState();

        // Auto-hide is restarted only in fullscreen or maximized mode while playing, because
        // outside those cases the controls stay shown.
        if (IsFullscreenOrMaximized())
        {
            if (_currentVm?.IsPlaying ?? false) RestartHideTimer();
        }

        // Termine la tâche renvoyée par ShowActivationWindowAsync.
        _licenseTcs?.TrySetResult();
        // Clearing the field after completion means a repeated close finds null and skips the
        // completion.
        _licenseTcs = null;
    }

    // ── Playlist ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Clic hors du panneau playlist (scrim) → fermer le panneau.</summary>
    private void OnPlaylistScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // A press toggles the playlist only when it is open. It is always marked handled, so the
        // press does not reach the controls under the backdrop.
        if (_currentVm != null && _currentVm.IsPlaylistOpen)
            _currentVm.TogglePlaylistCommand?.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// En mode plein écran, déplacer le curseur tout à droite de la fenêtre fait
    /// apparaître le panneau playlist.
    /// </summary>
    private void OnGlobalPointerMoved(object? sender, PointerEventArgs e)
    {
        // The reveal works only in fullscreen or maximized mode and only while the playlist is
        // closed, so moving inside the strip cannot toggle it shut again.
        if (!IsFullscreenOrMaximized()) return;
        if (_currentVm == null || _currentVm.IsPlaylistOpen) return;
        var pos = e.GetPosition(this);
        // The trigger strip is the rightmost 6 pixels: with a client width of 1920, any X from
        // 1914 up opens the playlist.
        if (pos.X >= ClientSize.Width - 6)
            _currentVm.TogglePlaylistCommand?.Execute(null);
    }

    /// <summary>
    /// Navigation de la barre latérale « Aide » : active le bouton cliqué et n'affiche
    /// que la section correspondante.
    /// </summary>
    private void OnHelpNavClick(object? sender, RoutedEventArgs e)
    {
        // The button's Tag holds the section key. Controls named HelpNav_ and HelpSection_ plus
        // each key are switched so only the match is active and visible; an unknown tag hides
        // every section.
        if (sender is not Button btn || btn.Tag is not string selected) return;
        foreach (var key in HelpSectionKeys)
        {
            var nav = this.FindControl<Button>($"HelpNav_{key}");
            var section = this.FindControl<Border>($"HelpSection_{key}");
            bool isActive = key == selected;
            if (nav != null) nav.Classes.Set("active", isActive);
            if (section != null) section.IsVisible = isActive;
        }
    }

    // ── Tooltips ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Positionne et anime le tooltip phrase au-dessus de #SubtitleZone.</summary>
    private void PositionPhraseTooltip()
    {
        var tooltip = this.FindControl<Border>("PhraseTooltip");
        var zone = this.FindControl<Border>("SubtitleZone");
        if (tooltip == null || zone == null) return;

        // Centers the phrase tooltip over the subtitle zone using the same clamping as the
        // animated show below.
        var pos = PositionAboveControl(zone, tooltip);
        Canvas.SetLeft(tooltip, pos.X);
        Canvas.SetTop(tooltip, pos.Y);
        ShowTooltipAnimated(tooltip, zone);
    }

    /// <summary>Affiche un tooltip overlay avec fade+scale (style hover-tooltip de la mockup).</summary>
    private void ShowTooltipAnimated(Border tooltip, Control anchor)
    {
        var pos = PositionAboveControl(anchor, tooltip);
        Canvas.SetLeft(tooltip, pos.X);
        Canvas.SetTop(tooltip, pos.Y);
        // The tooltip starts transparent, and at 0.92 scale when its RenderTransform is a
        // ScaleTransform; with any other transform only the opacity changes.
        tooltip.Opacity = 0;
        tooltip.IsVisible = true;

        // Subtle scale start
        if (tooltip.RenderTransform is Avalonia.Media.ScaleTransform sc)
        {
            sc.ScaleX = 0.92;
            sc.ScaleY = 0.92;
        }

        // Animate opacity to 1 (Avalonia 11 doesn't animate RenderTransform via Animation class in code)
        // Use a small dispatch to ensure layout first
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            tooltip.Opacity = 1;
            if (tooltip.RenderTransform is Avalonia.Media.ScaleTransform sct)
            {
                sct.ScaleX = 1;
                sct.ScaleY = 1;
            }
        }, Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>Place un contrôle au-dessus d'un anchor avec marge, clamp dans le canvas. Retourne Point absolu dans le Canvas.</summary>
    private Point PositionAboveControl(Control anchor, Control tooltip)
    {
        // TransformToVisual yields null when the anchor is not in this window's visual tree, and
        // the tooltip then goes to the top-left corner.
        var m = anchor.TransformToVisual(this);
        if (m == null) return new Point(0, 0);

        // Anchor bounds in canvas coordinates
        var topLeft = m.Value.Transform(new Point(0, 0));
        double anchorW = anchor.Bounds.Width;

        // Tooltip size
        double tooltipW = tooltip.Bounds.Width > 0 ? tooltip.Bounds.Width : 220;
        // Before the first measure Bounds is zero, so a size of 220 by 60 is assumed.
        double tooltipH = tooltip.Bounds.Height > 0 ? tooltip.Bounds.Height : 60;
        double gap = 10;

        // Worked example: an anchor at (100, 500) that is 600 wide, with a 220 by 60 tooltip,
        // gives x = 100 + 300 - 110 = 290 and y = 500 - 60 - 10 = 430.
        double x = topLeft.X + (anchorW / 2) - tooltipW / 2;
        double y = topLeft.Y - tooltipH - gap;

        // Le tooltip reste dans la largeur de la fenêtre et ne dépasse jamais le bord haut.
        double margin = 4;
        // In an 800-wide window, x is capped at 800 - 220 - 4 = 576 and floored at 4. An anchor at
        // y = 20 would give y = -50, which becomes 4. If the window is narrower than the tooltip,
        // the floor wins.
        x = Math.Max(margin, Math.Min(x, ClientSize.Width - tooltipW - margin));
        y = Math.Max(margin, y);

        return new Point(x, y);
    }

    /// <summary>Ferme tous les tooltips ouverts.</summary>
    private void CloseAllTooltips()
    {
        var wt = this.FindControl<Border>("WordTooltip");
        var pt = this.FindControl<Border>("PhraseTooltip");
        if (wt != null) { wt.Opacity = 0; wt.IsVisible = false; }
        if (pt != null) { pt.Opacity = 0; pt.IsVisible = false; }
        // Both tooltips are hidden whichever one is open, and the marker is reset so the next
        // click treats none as open.
        _openTooltip = OpenTooltip.None;
    }

    /// <summary>
    /// Auto-scrolle la playlist minimap pour rendre l'item courant visible, et le
    /// passe en sélection visuelle.
    /// </summary>
    private void ScrollToCurrentItem()
    {
        var lb = this.FindControl<ListBox>("PlaylistListBox");
        if (lb == null || _currentVm == null) return;
        var item = _currentVm.PlaylistVm.CurrentItem;
        // With no current item, the existing selection and scroll position are left unchanged.
        if (item == null) return;

        // The flag is raised only around the programmatic selection and scroll, so code that
        // watches selection changes can tell these apart from user clicks.
        _updatingSelectionFromCode = true;
        lb.SelectedItem = item;
        lb.ScrollIntoView(item);
        _updatingSelectionFromCode = false;
    }
}
