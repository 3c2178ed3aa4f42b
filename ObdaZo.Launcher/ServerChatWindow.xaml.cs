/*
 * Shows one game server's chat, loaded through the API object, and lets the user post, reply,
 * edit, react, delete, ban or send a private message. Each action that changes chat state calls
 * the API and then RefreshAsync, which reloads the whole message list and the posting permission.
 * Three nullable fields hold the compose mode: the reply, edit and private handlers each set one
 * and clear the other two, and Send_Click picks its call from them. ResetMode clears all three
 * after a send or a cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdaZo.Launcher.Core;

namespace ObdaZo.Launcher;

public partial class ServerChatWindow : Window
{
  private readonly IPlayerLauncherApi _api;
  private readonly GameServer _server;
  private readonly ObservableCollection<ServerChatMessage> _messages = new();
  /// <summary>
  /// Compose-mode state. Each of the three fields stays null except while its mode is active, and
  /// Send_Click checks them in private, edit, reply order.
  /// </summary>
  private long? _editingId;
  private int? _replyId;
  private int? _privateUserId;
  public ServerChatWindow(IPlayerLauncherApi api, GameServer server)
  {
    InitializeComponent();
    _api = api;
    _server = server;
    TitleText.Text = "Чат · " + server.Title;
    Messages.ItemsSource = _messages;
    // The first load runs once the window is shown. Errors surface as a message box from
    // RefreshAsync and do not escape the async lambda.
    Loaded += async (_, _) => await RefreshAsync();
  }
  private async Task RefreshAsync()
  {
    try
    {
      var chat = await _api.GetServerChatAsync(_server.Id, CancellationToken.None);
      // The list is cleared and refilled rather than merged. The last message is then scrolled
      // into view.
      _messages.Clear();
      foreach (var message in chat.Messages) _messages.Add(message);
      // When posting is blocked, the composer and send button are disabled. The ban end is shown
      // in local time, and a null BannedUntil leaves the date blank.
      AccessText.Text = chat.Access.CanPost ? "Сообщения, ответы и реакции синхронизированы с web-версией." : $"Отправка заблокирована до {chat.Access.BannedUntil?.ToLocalTime():dd.MM.yyyy HH:mm}.";
      Composer.IsEnabled = chat.Access.CanPost;
      SendButton.IsEnabled = chat.Access.CanPost;
      if (_messages.Count > 0) Messages.ScrollIntoView(_messages[^1]);
    }
    catch (Exception exception) { MessageBox.Show(exception.Message, "Чат сервера", MessageBoxButton.OK, MessageBoxImage.Warning); }
  }
  private async void Send_Click(object sender, RoutedEventArgs e)
  {
    // Whitespace-only input is dropped before any call, and the trimmed text is what gets sent.
    var body = Composer.Text.Trim(); if (body.Length < 1) return;
    try
    {
      // Private mode wins over edit, and edit wins over a plain post, which carries the reply id
      // when one is set.
      if (_privateUserId is int privateUserId) { await _api.SendPrivateMessageAsync(privateUserId, body, CancellationToken.None); MessageBox.Show("Личное сообщение отправлено.", "Личные сообщения"); }
      else if (_editingId is long editingId) await _api.EditServerChatAsync(_server.Id, editingId, body, CancellationToken.None);
      else await _api.SendServerChatAsync(_server.Id, body, _replyId, CancellationToken.None);
      // Clearing and resetting happen only after the API call succeeds, so on failure the text and
      // mode stay in place for another try.
      Composer.Clear(); ResetMode(); await RefreshAsync();
    }
    catch (Exception exception) { MessageBox.Show(exception.Message, "Не удалось отправить", MessageBoxButton.OK, MessageBoxImage.Warning); }
  }
  private void Reply_Click(object sender, RoutedEventArgs e)
  {
    if ((sender as Button)?.Tag is not ServerChatMessage message) return;
    // Choosing reply clears the edit and private modes but keeps whatever is already typed.
    _replyId = (int)message.Id; _editingId = null; _privateUserId = null;
    ComposeMode.Text = $"Ответ для {message.Nickname}"; CancelMode.Visibility = Visibility.Visible; Composer.Focus();
  }
  private void Edit_Click(object sender, RoutedEventArgs e) {
    if ((sender as Button)?.Tag is not ServerChatMessage message) return;
    // Edit loads the existing body into the composer and puts the caret at its end.
    _editingId = message.Id; _replyId = null; _privateUserId = null; Composer.Text = message.Body; ComposeMode.Text = "Редактирование сообщения · доступно 30 минут"; CancelMode.Visibility = Visibility.Visible; Composer.Focus(); Composer.CaretIndex = Composer.Text.Length;
  }
  private void Private_Click(object sender, RoutedEventArgs e) {
    if ((sender as Button)?.Tag is not ServerChatMessage message) return; _privateUserId = message.UserId; _editingId = null; _replyId = null; Composer.Clear(); ComposeMode.Text = $"Личное сообщение для {message.Nickname}"; CancelMode.Visibility = Visibility.Visible; Composer.Focus();
  }
  private void Profile_Click(object sender, RoutedEventArgs e) {
    if ((sender as Button)?.Tag is not ServerChatMessage message) return;
    // The profile window is owned by this one, so it stays above the chat.
    new UserProfileWindow($"{Infrastructure.FirstPartyUriPolicy.Origin}users/{message.UserId}") { Owner = this }.Show();
  }
  private async void Like_Click(object sender, RoutedEventArgs e) => await ReactAsync(sender, 1);
  private async void Dislike_Click(object sender, RoutedEventArgs e) => await ReactAsync(sender, -1);
  private async Task ReactAsync(object sender, int reaction)
  {
    if ((sender as Button)?.Tag is not ServerChatMessage message) return;
    // Clicking the reaction already held sends 0, which removes it. For example, with
    // ViewerReaction 1, Like sends 0; with ViewerReaction -1, Like sends 1.
    try { await _api.ReactServerChatAsync(_server.Id, message.Id, message.ViewerReaction == reaction ? 0 : reaction, CancellationToken.None); await RefreshAsync(); }
    catch (Exception exception) { MessageBox.Show(exception.Message, "Реакция", MessageBoxButton.OK, MessageBoxImage.Warning); }
  }
  private async void Delete_Click(object sender, RoutedEventArgs e)
  {
    // Because of the short-circuit ||, the confirmation only appears when the Tag holds a message.
    // Any answer but Yes cancels.
    if ((sender as Button)?.Tag is not ServerChatMessage message || MessageBox.Show("Удалить это сообщение?", "Чат", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
    try { await _api.DeleteServerChatAsync(_server.Id, message.Id, CancellationToken.None); await RefreshAsync(); }
    catch (Exception exception) { MessageBox.Show(exception.Message, "Удаление", MessageBoxButton.OK, MessageBoxImage.Warning); }
  }
  private async void Ban_Click(object sender, RoutedEventArgs e)
  {
    if ((sender as Button)?.Tag is not ServerChatMessage message || MessageBox.Show($"Запретить {message.Nickname} писать в чат на 1 час?", "Модерация", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
    // Bans for 60, matching the one hour named in the prompt, with a fixed reason text.
    try { await _api.BanServerChatUserAsync(_server.Id, message.UserId, 60, "Нарушение правил чата", CancellationToken.None); await RefreshAsync(); }
    catch (Exception exception) { MessageBox.Show(exception.Message, "Модерация", MessageBoxButton.OK, MessageBoxImage.Warning); }
  }
  private void Format_Click(object sender, RoutedEventArgs e)
  {
    // The Tag holds an opening and a closing marker separated by '|'. Any other shape is ignored.
    if ((sender as Button)?.Tag is not string pair) return;
    var parts = pair.Split('|'); if (parts.Length != 2) return;
    var start = Composer.SelectionStart; var length = Composer.SelectionLength; var text = Composer.Text;
    // Wraps the selection in the markers. For example, with Tag "**|**", text "ab" and "b"
    // selected (start 1, length 1), the result is "a**b**". With no selection, an empty pair is
    // inserted at the caret.
    Composer.Text = text[..start] + parts[0] + text.Substring(start, length) + parts[1] + text[(start + length)..];
    // Puts the caret after the closing marker: 1+2+1+2 = 6 in the example above.
    Composer.SelectionStart = start + parts[0].Length + length + parts[1].Length; Composer.Focus();
  }
  /// <summary>
  /// Cancel also discards the typed text, not just the mode.
  /// </summary>
  private void CancelMode_Click(object sender, RoutedEventArgs e) { Composer.Clear(); ResetMode(); }
  private void ResetMode() { _editingId = null; _replyId = null; _privateUserId = null; ComposeMode.Text = "Новое сообщение"; CancelMode.Visibility = Visibility.Collapsed; }
  private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();
  /// <summary>
  /// A double-click toggles maximize. A single press starts a drag only while the left button is
  /// down, which DragMove requires.
  /// </summary>
  private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ClickCount == 2) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; else if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
  private void TitleBarMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
  private void TitleBarMaximize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
  private void TitleBarClose_Click(object sender, RoutedEventArgs e) => Close();
}
