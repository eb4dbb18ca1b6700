/*
 * Drives the overlay's playlist panel: choosing a row asks the playlist view model to select that
 * media, dragging a row's handle reorders the playlist, and files or folders dropped or picked are
 * added to it. A drag goes through the shared _reorder* fields in a fixed order: the press fills
 * them and hooks move, release and capture-lost handlers on the list box, each move may call
 * MoveWithFlipAnimation, and release or capture loss calls EndPlaylistDrag to unhook and reset
 * them. Other handlers forward buttons to the owner window or the view model, or block the
 * subtitle toggle while it is locked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using NordaFen.Controls;
using NordaFen.Models;
using NordaFen.Services;
using NordaFen.ViewModels;
using System.Globalization;

namespace NordaFen.Views;

public partial class OverlayWindow : Window, INotifyPropertyChanged
{
    private static readonly string[] HelpSectionKeys =
        { "Demarrage", "Lecture", "Playlist", "SousTitres", "TradClic", "TradContinue", "Double", "Langues", "Audio", "Raccourcis", "Depannage", "Infos", "APropos" };

    /// <summary>
    /// Checked case-insensitively by IsSupportedPlaylistFile for drops and folder scans. The file
    /// picker in OnAddFilesClick lists the same extensions separately, so a new format must be
    /// added in both places.
    /// </summary>
    private static readonly string[] SupportedPlaylistExtensions =
        { ".mp4", ".avi", ".mkv", ".mov", ".wmv" };

    /// <summary>
    /// Reacts only to selections made by the user and turns them into a playlist selection through
    /// the view model.
    /// </summary>
    private void OnPlaylistSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selection changes made by code are skipped so that syncing the list box does not call
        // SelectMedia again.
        if (_updatingSelectionFromCode) return;

        if (sender is not ListBox listBox) return;
        if (DataContext is not MainWindowViewModel vm) return;

        // Index 0-basé sur les items réels.
        var idx = listBox.SelectedIndex;
        // SelectedIndex is -1 when the selection is cleared.
        if (idx < 0) return;

        // Ignorer si le média sélectionné est déjà le média en cours.
        if (listBox.SelectedItem is not MediaItem mi || ReferenceEquals(mi, vm.PlaylistVm.CurrentItem))
            return;

        vm.PlaylistVm.SelectMedia(idx);
    }

    /// <summary>
    /// The view model whose playlist Items already has a CollectionChanged handler from
    /// ObservePlaylistChanges.
    /// </summary>
    private MainWindowViewModel? _observedPlaylistVm;

    /// <summary>
    /// Keeps the playlist list box following the playlist's own changes (a reorder from elsewhere
    /// slides the rows, the current item stays selected). Subscribes once per view model.
    /// </summary>
    private void ObservePlaylistChanges(MainWindowViewModel vm)
    {
        // Only the most recently observed view model is compared, so calling again with the same
        // one adds no second handler.
        if (ReferenceEquals(_observedPlaylistVm, vm)) return;
        _observedPlaylistVm = vm;
        vm.PlaylistVm.Items.CollectionChanged += (_, e) =>
        {
            // The handler stays attached after the window moves to another view model, so it does
            // nothing unless its view model is the current one.
            if (!ReferenceEquals(_currentVm, vm)) return;
            var listBox = this.FindControl<ListBox>("PlaylistListBox");
            if (listBox is null) return;
            // A drag animates its own moves (MoveWithFlipAnimation). Other moves are animated from
            // the rows' positions before this change, which layout has not updated yet.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move && _reorderItem is null)
            {
                var oldPositions = new Dictionary<Control, double>();
                foreach (var c in listBox.GetRealizedContainers())
                    oldPositions[c] = c.Bounds.Y;
                AnimateListReorder(listBox, oldPositions);
            }
            // Posted at Background priority so the scroll runs after layout has processed the
            // change.
            Dispatcher.UIThread.Post(ScrollToCurrentItem, DispatcherPriority.Background);
        };
    }

    private void OnPlaylistDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (_currentVm is null || sender is not Control handle) return;
        var listBox = this.FindControl<ListBox>("PlaylistListBox");
        var container = handle.FindAncestorOfType<ListBoxItem>();
        if (listBox is null || container?.DataContext is not MediaItem mediaItem) return;

        // All drag state is taken from the pressed row; the index comes from the Items collection,
        // not from the list box.
        _reorderItem = container;
        _reorderMediaItem = mediaItem;
        _reorderStartIndex = _currentVm.PlaylistVm.Items.IndexOf(mediaItem);
        _reorderCurrentIndex = _reorderStartIndex;
        // Pointer positions are measured against the window, and every move is compared with this
        // start point.
        _reorderStartPointerY = e.GetPosition(this).Y;
        // The row height is the step for turning pointer travel into index changes, and the start
        // arrange Y lets the transform compensate once the row is laid out in a new slot.
        _reorderItemHeight = container.Bounds.Height;
        _reorderStartArrangeY = container.Bounds.Y;
        container.Classes.Add("dragging");
        // Raised above its neighbours so rows sliding past are drawn underneath it.
        container.ZIndex = 100;

        // The list box holds the pointer for the whole drag, so moves keep arriving even when
        // the dragged row's container changes.
        listBox.PointerMoved += OnPlaylistDragHandlePointerMoved;
        listBox.PointerReleased += OnPlaylistDragHandlePointerReleased;
        listBox.PointerCaptureLost += OnPlaylistDragCaptureLost;
        e.Pointer.Capture(listBox);
        // Handled so the press neither selects (and plays) the row nor starts anything else.
        e.Handled = true;
    }

    /// <summary>
    /// Releasing capture may also raise PointerCaptureLost, so EndPlaylistDrag can run twice; that
    /// is harmless because removing absent handlers does nothing and the row cleanup checks for
    /// null.
    /// </summary>
    private void OnPlaylistDragHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        e.Pointer.Capture(null);
        EndPlaylistDrag();
        e.Handled = true;
    }

    private void OnPlaylistDragCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndPlaylistDrag();

    private void EndPlaylistDrag()
    {
        var listBox = this.FindControl<ListBox>("PlaylistListBox");
        if (listBox is not null)
        {
            listBox.PointerMoved -= OnPlaylistDragHandlePointerMoved;
            listBox.PointerReleased -= OnPlaylistDragHandlePointerReleased;
            listBox.PointerCaptureLost -= OnPlaylistDragCaptureLost;
        }
        if (_reorderItem is not null)
        {
            _reorderItem.Classes.Remove("dragging");
            _reorderItem.ZIndex = 0;
            // Clearing the transform drops the row back into its laid-out slot.
            _reorderItem.RenderTransform = null;
        }
        _reorderItem = null;
        _reorderMediaItem = null;
        _reorderStartIndex = -1;
        _reorderCurrentIndex = -1;
    }

    private void OnPlaylistDragHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_reorderItem is null || _reorderMediaItem is null || _currentVm is null) return;

        var currentPos = e.GetPosition(this);
        var totalDeltaY = currentPos.Y - _reorderStartPointerY;

        // Calculer le nouvel index lorsque le delta dépasse la moitié d'un item
        if (_reorderItemHeight > 0)
        {
            // Example: row height 40, pointer 65 px down, start index 3 gives 65/40 = 1.625,
            // rounded to 2, so the new index is 5; a row swaps once the pointer passes about half
            // a row.
            var deltaItems = (int)Math.Round(totalDeltaY / _reorderItemHeight);
            // Clamped so dragging past either end stops at the first or last item.
            var newIndex = Math.Clamp(_reorderStartIndex + deltaItems, 0, _currentVm.PlaylistVm.Items.Count - 1);

            if (newIndex != _reorderCurrentIndex)
            {
                // One call moves the item from its current index straight to the new one, even
                // when that skips several positions.
                MoveWithFlipAnimation(_reorderCurrentIndex, newIndex);
            }
        }

        // Apply dynamic transform: follows cursor position exactly
        if (_reorderItem is null) return;

        // Example: the row started at arrange Y 120 and is now laid out at 200 after two 40 px
        // moves; with the pointer 85 px down the transform is 85 - 80 = 5 px, keeping the row
        // under the cursor.
        var containerArrangeY = _reorderItem.Bounds.Y - _reorderStartArrangeY;
        var dynamicTransform = totalDeltaY - containerArrangeY;

        _reorderItem.RenderTransform = TransformOperations.Parse(
            $"translateY({dynamicTransform.ToString(System.Globalization.CultureInfo.InvariantCulture)}px)");
    }

    /// <summary>
    /// Moves one playlist item and slides the displaced rows from their old places to their new
    /// ones: positions are recorded, the data is moved, and after the next layout each row is
    /// offset back to its old position and then released to zero.
    /// </summary>
    private void MoveWithFlipAnimation(int fromIndex, int toIndex)
    {
        if (_currentVm is null) return;

        var listBox = this.FindControl<ListBox>("PlaylistListBox");
        if (listBox is null)
        {
            // With no list box there is nothing to animate, so only the data moves.
            _currentVm.PlaylistVm.MoveMedia(fromIndex, toIndex);
            _reorderCurrentIndex = toIndex;
            return;
        }

        // 1. FLIP - First: save current rendered positions of items being displaced
        var oldPositions = new Dictionary<Control, double>();
        foreach (var c in listBox.GetRealizedContainers())
        {
            // The dragged row is left out because its transform follows the cursor instead.
            if (c is not null && c != _reorderItem)
            {
                oldPositions[c] = c.Bounds.Y;
            }
        }

        // 2. Move the actual data
        _currentVm.PlaylistVm.MoveMedia(fromIndex, toIndex);
        _reorderCurrentIndex = toIndex;

        // 3. Recapture the container for the dragged item at its new position.
        //    The dragged item follows the cursor via its transform — don't set one here.
        if (_reorderMediaItem is not null)
        {
            // After the move, the container at the target index may be a different control than
            // the one being dragged, so the drag styling and ZIndex are moved over to it.
            var newDragContainer = listBox.ContainerFromIndex(toIndex) as ListBoxItem;
            if (newDragContainer is not null && newDragContainer != _reorderItem)
            {
                var savedTransform = _reorderItem?.RenderTransform;
                if (_reorderItem is not null)
                {
                    _reorderItem.Classes.Remove("dragging");
                    _reorderItem.ZIndex = 0;
                }
                newDragContainer.Classes.Add("dragging");
                newDragContainer.ZIndex = 100;
                // Transfer current cursor transform to new container (no visual pop)
                if (savedTransform is not null)
                    newDragContainer.RenderTransform = savedTransform;
                _reorderItem = newDragContainer;
            }
        }

        // 4. FLIP - Last + Invert + Play
        // Attach to LayoutUpdated to animate after layout is complete
        listBox.LayoutUpdated += OnLayoutUpdatedOnce;

        void OnLayoutUpdatedOnce(object? s, EventArgs e)
        {
            listBox.LayoutUpdated -= OnLayoutUpdatedOnce;

            foreach (var oldPos in oldPositions)
            {
                var container = oldPos.Key;
                if (container is null || container == _reorderItem) continue;

                double newY = container.Bounds.Y;
                double deltaY = oldPos.Value - newY;
                // Shifts under 2 px are not animated.
                if (Math.Abs(deltaY) < 2) continue;

                // Inverser : positionner à l'ancienne position visuelle
                container.RenderTransform = TransformOperations.Parse(
                    $"translateY({deltaY.ToString(System.Globalization.CultureInfo.InvariantCulture)}px)");

                // Animer vers la position finale (0)
                Avalonia.Threading.DispatcherTimer.RunOnce(() =>
                {
                    if (container is null) return;
                    container.RenderTransform = TransformOperations.Parse("translateY(0px)");
                }, TimeSpan.Zero);
            }
        }
    }

    /// <summary>
    /// Dropped folders are scanned recursively and dropped files are filtered by extension;
    /// anything else is ignored without a message.
    /// </summary>
    private void OnPlaylistDrop(object? sender, DragEventArgs e)
    {
        var storageFiles = e.Data?.GetFiles();
        if (storageFiles == null) return;
        if (DataContext is not MainWindowViewModel vm) return;

        foreach (var storageItem in storageFiles)
        {
            // Directory.Exists is checked first, so a folder path is never treated as a file.
            var path = storageItem.Path.LocalPath;
            if (Directory.Exists(path))
            {
                foreach (var file in EnumerateSupportedMediaInFolder(path))
                {
                    vm.PlaylistVm.AddMedia(file);
                }
            }
            else if (File.Exists(path) && IsSupportedPlaylistFile(path))
            {
                vm.PlaylistVm.AddMedia(path);
            }
        }
        e.Handled = true;
    }

    /// <summary>
    /// Any payload with files is accepted as a copy; the filtering by type happens only on drop.
    /// </summary>
    private void OnPlaylistDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.Data?.GetFiles() != null
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// GetExtension keeps the dot, so "Film.MKV" yields ".MKV", which matches ".mkv"; a name
    /// without an extension yields "" and is rejected.
    /// </summary>
    private static bool IsSupportedPlaylistFile(string path)
    {
        var extension = Path.GetExtension(path);
        return SupportedPlaylistExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a case-insensitively sorted list of supported files from the folder and all its
    /// subfolders, for example "a.mp4" before "B.mkv" before "c.avi".
    /// </summary>
    private static IEnumerable<string> EnumerateSupportedMediaInFolder(string folderPath)
    {
        try
        {
            // The list is built inside the try so access errors during enumeration are caught
            // here, not later in the caller's loop.
            // Subfolders that cannot be read are skipped rather than failing the whole scan.
            return Directory.EnumerateFiles(folderPath, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(IsSupportedPlaylistFile)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            // Any failure, such as a missing folder, yields an empty list, so the caller adds
            // nothing.
            return Enumerable.Empty<string>();
        }
    }

    /// <summary>
    /// The PlaylistAddDialog key is shared with OnAddFolderClick, so only one add picker can be
    /// open; the finally block releases it on every exit path after acquiring, including the early
    /// returns inside try.
    /// </summary>
    private async void OnAddFilesClick(object? sender, RoutedEventArgs e)
    {
        if (!ModalCoordinator.TryAcquire(ModalCoordinator.Keys.PlaylistAddDialog))
            return;

        try
        {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Ajouter des fichiers",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Vidéo")
                {
                    Patterns = new[] { "*.mp4", "*.avi", "*.mkv", "*.mov", "*.wmv" }
                }
            }
        });

        if (result.Count == 0) return;
        if (DataContext is not MainWindowViewModel vm) return;

        // Picked files are not checked against SupportedPlaylistExtensions again; the picker's
        // type filter is the only check.
        foreach (var file in result)
            vm.PlaylistVm.AddMedia(file.Path.LocalPath);
        }
        finally
        {
            ModalCoordinator.Release(ModalCoordinator.Keys.PlaylistAddDialog);
        }
    }

    private async void OnAddFolderClick(object? sender, RoutedEventArgs e)
    {
        if (!ModalCoordinator.TryAcquire(ModalCoordinator.Keys.PlaylistAddDialog))
            return;

        try
        {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        // AllowMultiple is false, so only result[0] is read.
        var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Ajouter un dossier",
            AllowMultiple = false
        });

        if (result.Count == 0) return;
        if (DataContext is not MainWindowViewModel vm) return;

        foreach (var file in EnumerateSupportedMediaInFolder(result[0].Path.LocalPath))
            vm.PlaylistVm.AddMedia(file);
        }
        finally
        {
            ModalCoordinator.Release(ModalCoordinator.Keys.PlaylistAddDialog);
        }
    }

    /// <summary>
    /// Opening a file is handled by the owner window; nothing happens when the owner is not a
    /// MainWindow.
    /// </summary>
    private void OnOpenFileClick(object? sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow mw)
            mw.OpenFile();
    }

    private void OnImportSrtClick(object? sender, RoutedEventArgs e)
    {
        if (Owner is MainWindow mw)
            mw.ImportSrt();
    }

    private void OnGeneratedClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            vm.LoadSubtitleForCurrentVideo();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises PropertyChanged with the caller's member name, returning false
    /// without raising when the value is unchanged by the default equality comparer.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Intercepts presses on the subtitle toggle while the view model reports it disabled, shows
    /// why, and stops the press from reaching the switch.
    /// </summary>
    private void OnSubtitleTogglePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
            return;

        // Si le toggle est verrouillé, interception du clic
        if (!vm.IsSubtitleToggleEnabled)
        {
            // Audio translation is checked first, so when both audio translation and text mode are
            // active the dubbing message is shown.
            var lockReason = vm.IsAudioTranslationEnabled
                ? "Les sous-titres sont masqués lorsque le doublage audio est actif."
                : vm.IsTextModeActive
                    ? "Les sous-titres sont obligatoires lorsque la traduction au clic, continue ou double est active."
                    : "Les sous-titres ne peuvent pas être modifiés pour le moment.";

            vm.ShowSubtitleLockMessage(lockReason);
            // Marking the press handled keeps the ToggleSwitch from changing state.
            e.Handled = true;
        }
        // Sinon, le clic passe normalement au ToggleSwitch
    }
}
