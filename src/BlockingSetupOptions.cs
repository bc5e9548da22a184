/*
 * Carries setup values: an info type given to the constructor, a stage image file that starts
 * empty, and an avatar list that starts null.
 */
using System.Collections.Generic;

namespace Theatre
{
	public class BlockingSetupOptions
	{
		public string InfoType;
		public string StageImageFile;
		public List<Avatar> Avatars ;
		public bool AvatarPositionsChanged;
		public string AvatarPositions;


		public BlockingSetupOptions(string infoType)
		{
			StageImageFile = "";
			Avatars = null;
			InfoType = infoType;
		}
	}
}
