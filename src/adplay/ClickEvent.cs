/*
 * Click event arguments naming which ad control was tapped, such as Close or CTA.
 */
namespace DraleRel.adplay {
	using System;

	class ClickEvent : EventArgs {
		// Enumerating sks for click event
		public enum Action {
			Close, CTA, Download, Replay, Mute, UnMute, Back, None
		}

		public ClickEvent(Action action) {
			this.action = action;
		}

		public Action action {
			get;
		}
	};


}
