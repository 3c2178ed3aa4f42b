namespace ObdaZo.Launcher.Core;

/// <summary>Данные подключения к голосовой комнате.</summary>
public sealed record VoiceJoin(
	string Url,
	string Token,
	string Room,
	string Identity,
	string? DisplayName);

/// <summary>Профиль участника голосового канала для UI списка «В канале».</summary>
public sealed record VoiceParticipant(
	string Identity,
	int? UserId,
	string? Name,
	string? Avatar,
	string? ProfileUrl,
	string? Role,
	bool Premium,
	bool Speaking,
	bool IsLocal,
	bool MicrophoneMuted,
	bool MutedByMe,
	bool Owner = false,
	double? DistanceMeters = null,
	bool InRange = true,
	bool InGame = false,
	string? NotHeardBy = ""
)
{
	/// <summary>
	/// Both "admin" and "moder" count as admin, case-insensitive.
	/// </summary>
	public bool IsAdmin => string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase) ||
		string.Equals(Role, "moder", StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// Matches by display name or by either identity prefix, case-insensitive.
	/// </summary>
	public bool IsAmeAi => string.Equals(Name, "Ame AI", StringComparison.OrdinalIgnoreCase) ||
		Identity.StartsWith("ame-ai", StringComparison.OrdinalIgnoreCase) ||
		Identity.StartsWith("obdazo-ame-ai", StringComparison.OrdinalIgnoreCase);

	/// <summary>Бейдж роли: владелец > админ > премиум. Пустая строка — без бейджа.</summary>
	public string Badge => Owner ? "ВЛАДЕЛЕЦ" : IsAdmin ? "АДМИН" : (Premium ? "PREMIUM" : string.Empty);

	/// <summary>Подпись иконки микрофона для списка («Говорит» / «Микрофон включён» / «Микрофон выключен»).</summary>
	public string MicLabel => (MutedByMe || MicrophoneMuted) ? "Микрофон выключен" : (Speaking ? "Говорит" : "Микрофон включён");
	/// <summary>
	/// Muted (by self or by me) wins over speaking; only a speaking local participant gets the
	/// self-talking icon, and a silent unmuted one shows the whispering icon.
	/// </summary>
	public string MicIcon => (MutedByMe || MicrophoneMuted)
		? "Assets/voice_microphone_muted.png"
		: (IsLocal && Speaking
			? "Assets/voice_self_talking.png"
			: (Speaking ? "Assets/voice_remote_talking.png" : "Assets/voice_remote_whispering.png"));
	/// <summary>
	/// Local participant always shows "ВЫ" regardless of range; a remote one in range with no
	/// distance falls back to "ОБЫЧНЫЙ ГОЛОС", otherwise the distance is rounded to whole metres,
	/// e.g. 12.6 gives "13 м".
	/// </summary>
	public string DistanceLabel => IsLocal
		? "ВЫ"
		: (InRange
			? (DistanceMeters.HasValue ? $"{DistanceMeters.Value:0} м" : "ОБЫЧНЫЙ ГОЛОС")
			: "ВНЕ РАДИУСА");
	public string GameStatusLabel => IsAmeAi
		? "AME AI · AI-ПЕРСОНАЖ"
		: (InGame ? "В ИГРЕ" : "НЕ В ИГРЕ");
	/// <summary>
	/// Empty, null or whitespace NotHeardBy yields no label, so the default "" hides it.
	/// </summary>
	public string ListenerMuteLabel => string.IsNullOrWhiteSpace(NotHeardBy) ? string.Empty : "НЕ СЛЫШИТ: " + NotHeardBy;
}

/// <summary>Положение игрока в игровом мире для пространственного голоса.</summary>
public sealed record VoiceSpatialPlayer(
	string Gamertag,
	int? UserId,
	double X,
	double Y,
	double Z,
	string Dimension,
	double Yaw);

/// <summary>Локальный фильтр: конкретный listener больше не слышит конкретного speaker-а.</summary>
public sealed record VoiceListenerMute(int ListenerUserId, int MutedUserId);
