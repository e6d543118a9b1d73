/*
 * Property holders for the ad creative's layout requests; only orientation carries state,
 * defaulting to AutoRotate.
 */
namespace DraleRel.adplay {
	class OrientationProperties {
		public ScreenOrientation forceOrientation {
			get;set;
		} = ScreenOrientation.AutoRotate;

		public OrientationProperties() {
		}
	}

	class ExpandProperties {
		public ExpandProperties() {
		}
	}

	class ResizeProperties {
		public ResizeProperties() {
		}
	}
}
