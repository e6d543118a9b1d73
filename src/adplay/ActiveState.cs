/*
 * Event arguments reporting whether an ad view became active or inactive.
 */
using System;

namespace DraleRel.adplay {
	class ActiveState : EventArgs {
		private bool isActive;
		public ActiveState(bool newState)
		{
			this.isActive = newState;
		}

		public bool IsActive() {
			return isActive;
		}
	}
}
