/*
 * Declares no members of its own beyond its logging base class and display interface.
 */
using System;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Views.AdDisplays
{
	/// <summary>
	/// SDK-side AdDisplay
	/// </summary>
	internal class UwpAdDisplayView : LoggableBase<UwpAdDisplayView>, IAdDisplayViewInterface
	{
		public UwpAdDisplayView(String nameSpace) : base(nameSpace)
		{
			
		}
	}
}
