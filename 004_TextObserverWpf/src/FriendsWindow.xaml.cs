/*
 * Shows the signed-in user's accepted friends and the friend requests waiting on them, and lets
 * them send, accept and remove requests. Each action calls the friend service and then
 * RefreshAsync, which reloads every relation for the current user and rebinds both list boxes.
 * Each bound item is an anonymous object pairing the relation with a display label. The click
 * handlers read the relation back from the selected item.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TextObserver.Core.Auth;

namespace TextObserver.Wpf;

public partial class FriendsWindow : Window
{
    private readonly IFriendService _friendService;
    private readonly IUserStore _userStore;
    private readonly AuthState _authState;

    public FriendsWindow(IFriendService friendService, IUserStore userStore, AuthState authState)
    {
        InitializeComponent();
        _friendService = friendService;
        _userStore = userStore;
        _authState = authState;

        // Loads the lists once the window is shown. The async lambda acts as the event handler.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        var currentUser = _authState.CurrentUser;
        if (currentUser is null)
        {
            return;
        }

        // Materialized once so both queries below filter the same snapshot.
        var list = (await _friendService.GetFriendsAsync(currentUser.Id)).ToList();

        // Accepted friends
        FriendsListBox.ItemsSource = list
            .Where(static f => f.Status == FriendStatuses.Accepted())
            .Select(f =>
            {
                // The friend is whichever side is not the current user: if UserA is the current
                // id, UserB is shown, and otherwise UserA.
                var otherId = f.UserA == currentUser.Id ? f.UserB : f.UserA;
                // The Select lambda is not async, so each lookup is waited on synchronously. An
                // unknown user falls back to showing the raw id.
                var user = _userStore.GetByIdAsync(otherId).GetAwaiter().GetResult();
                return new
                {
                    Relation = f,
                    Text = user is null ? otherId.ToString() : $"{user.DisplayName} (@{user.Username})"
                };
            })
            .ToList();

        // Pending friends for current user
        PendingListBox.ItemsSource = list
            .Where(f => f.Status == FriendStatuses.Pending() && f.UserB == currentUser.Id)
            .Select(f =>
            {
                // Only incoming requests reach here, where the current user is UserB, so the label
                // names the initiator.
                var other = _userStore.GetByIdAsync(f.Initiator).GetAwaiter().GetResult();
                return new
                {
                    Relation = f,
                    Text = other is null ? f.Initiator.ToString() : $"{other.DisplayName} (@{other.Username})"
                };
            })
            .ToList();
    }

    private async void SendFriendRequestButton_Click(object sender, RoutedEventArgs e)
    {
        var username = NewFriendUsername.Text?.Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        var currentUser = _authState.CurrentUser;
        if (currentUser is null)
        {
            // The message language follows MainWindow.IsFrenchUiStatic, as do the other alerts in
            // this window.
            MessageBox.Show(MainWindow.IsFrenchUiStatic() ? "Vous devez être connecté pour envoyer une demande." : "You must be logged in to send a request.");
            return;
        }

        var friend = await _userStore.GetByUsernameAsync(username);
        if (friend is null)
        {
            MessageBox.Show(MainWindow.IsFrenchUiStatic() ? "Utilisateur introuvable." : "User not found.");
            return;
        }

        await _friendService.SendFriendRequestAsync(currentUser.Id, friend.Id);
        await RefreshAsync();
        // Cleared only after the request and the refresh have both completed.
        NewFriendUsername.Text = string.Empty;
    }

    private async void AcceptRequestButton_Click(object sender, RoutedEventArgs e)
    {
        if (PendingListBox.SelectedItem is not { } selected)
        {
            return;
        }

        // The items are anonymous types, so their Relation property can only be read through
        // dynamic binding at runtime.
        dynamic dyn = selected;
        FriendRelation relation = dyn.Relation;
        var current = _authState.CurrentUser;
        if (current is null)
        {
            return;
        }

        await _friendService.AcceptFriendAsync(relation.Id, current.Id);
        await RefreshAsync();
    }

    private async void RemoveFriendButton_Click(object sender, RoutedEventArgs e)
    {
        if (FriendsListBox.SelectedItem is not { } selected)
        {
            return;
        }

        dynamic dyn = selected;
        FriendRelation relation = dyn.Relation;
        var current = _authState.CurrentUser;
        if (current is null)
        {
            return;
        }

        // Uses the same rule as RefreshAsync to pick the other party for removal.
        var otherId = relation.UserA == current.Id ? relation.UserB : relation.UserA;
        await _friendService.RemoveFriendAsync(current.Id, otherId);
        await RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
