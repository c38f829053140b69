/*
 * Message shapes sent to the page, each only carrying values. Generic parameters let each call
 * site choose the value types, so one class serves differently typed payloads. Property names,
 * written in lower case, become the JSON field names.
 */
namespace App {
	// Messages to the page, written by the form's JavaScriptSerializer through their public
	// properties; each constructor takes the values in the order of its call sites.
	internal sealed class Pair<TType, TValue> {
		internal Pair(TType type, TValue value) { this.type = type; this.value = value; }
		/// <summary>
		/// Get-only auto-properties are set only in the constructor, so a message cannot change
		/// after it is built.
		/// </summary>
		public TType type { get; }
		public TValue value { get; }
	}

	/// <summary>
	/// Carries nothing but its type.
	/// </summary>
	internal sealed class StatusNotice<TType> {
		internal StatusNotice(TType type) { this.type = type; }
		public TType type { get; }
	}

	/// <summary>
	/// Not sealed: StatusMessage and ErrorMessage extend it. The serializer writes the public
	/// properties of the runtime type, inherited ones included, so their JSON carries type, command
	/// and success too.
	/// </summary>
	internal class Notice<TType, TCommand, TSuccess> {
		internal Notice(TType type, TCommand command, TSuccess success) { this.type = type; this.command = command; this.success = success; }
		public TType type { get; }
		public TCommand command { get; }
		public TSuccess success { get; }
	}

	/// <summary>
	/// Adds a reason to the base notice.
	/// </summary>
	internal sealed class StatusMessage<TType, TCommand, TSuccess, TReason> : Notice<TType, TCommand, TSuccess> {
		internal StatusMessage(TType type, TCommand command, TSuccess success, TReason reason) : base(type, command, success) { this.reason = reason; }
		public TReason reason { get; }
	}

	/// <summary>
	/// Adds an error to the base notice.
	/// </summary>
	internal sealed class ErrorMessage<TType, TCommand, TSuccess, TError> : Notice<TType, TCommand, TSuccess> {
		internal ErrorMessage(TType type, TCommand command, TSuccess success, TError error) : base(type, command, success) { this.error = error; }
		public TError error { get; }
	}

	/// <summary>
	/// Carries a duration and the video size.
	/// </summary>
	internal sealed class MediaInfoNotice<TType, TDuration, TWidth, THeight> {
		internal MediaInfoNotice(TType type, TDuration duration, TWidth width, THeight height) { this.type = type; this.duration = duration; this.width = width; this.height = height; }
		public TType type { get; }
		public TDuration duration { get; }
		public TWidth width { get; }
		public THeight height { get; }
	}

	/// <summary>
	/// The widest message, with nine values in the order of the properties below.
	/// </summary>
	internal sealed class PlaybackProgress<TType, TPosition, TDuration, TPaused, TActive, TWidth, THeight, TVolume, TTracks> {
		internal PlaybackProgress(TType type, TPosition position, TDuration duration, TPaused paused, TActive active, TWidth width, THeight height, TVolume volume, TTracks tracks) {
			this.type = type; this.position = position; this.duration = duration; this.paused = paused; this.active = active;
			this.width = width; this.height = height; this.volume = volume; this.tracks = tracks;
		}
		public TType type { get; }
		public TPosition position { get; }
		public TDuration duration { get; }
		public TPaused paused { get; }
		public TActive active { get; }
		public TWidth width { get; }
		public THeight height { get; }
		public TVolume volume { get; }
		public TTracks tracks { get; }
	}

	/// <summary>
	/// Has no type member; state takes the first place, followed by reason, detail and the timing
	/// and size values.
	/// </summary>
	internal sealed class PlaybackSnapshot<TState, TReason, TDetail, TDuration, TPosition, TOffset, TWidth, THeight> {
		internal PlaybackSnapshot(TState state, TReason reason, TDetail detail, TDuration duration, TPosition position, TOffset offset, TWidth width, THeight height) {
			this.state = state; this.reason = reason; this.detail = detail; this.duration = duration;
			this.position = position; this.offset = offset; this.width = width; this.height = height;
		}
		public TState state { get; }
		public TReason reason { get; }
		public TDetail detail { get; }
		public TDuration duration { get; }
		public TPosition position { get; }
		public TOffset offset { get; }
		public TWidth width { get; }
		public THeight height { get; }
	}

	/// <summary>
	/// Shares the first three members of PlaybackSnapshot and adds only paused.
	/// </summary>
	internal sealed class TrackInfo<TState, TReason, TDetail, TPaused> {
		internal TrackInfo(TState state, TReason reason, TDetail detail, TPaused paused) { this.state = state; this.reason = reason; this.detail = detail; this.paused = paused; }
		public TState state { get; }
		public TReason reason { get; }
		public TDetail detail { get; }
		public TPaused paused { get; }
	}

	/// <summary>
	/// A type plus a kind that labels its data.
	/// </summary>
	internal sealed class DataMessage<TType, TKind, TData> {
		internal DataMessage(TType type, TKind kind, TData data) { this.type = type; this.kind = kind; this.data = data; }
		public TType type { get; }
		public TKind kind { get; }
		public TData data { get; }
	}

	/// <summary>
	/// Carries a type and a languages list.
	/// </summary>
	internal sealed class PlaylistMessage<TType, TLanguages> {
		internal PlaylistMessage(TType type, TLanguages languages) { this.type = type; this.languages = languages; }
		public TType type { get; }
		public TLanguages languages { get; }
	}
}
