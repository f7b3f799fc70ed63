/*
 * Declares two enums: head states, and holder kinds including none.
 */
namespace KrakenBoss
{
	internal enum HeadState
	{
		/// <summary>
		/// First member is zero, so default(HeadState) is Down.
		/// </summary>
		Down,
		Heave,
		Up,
		Roar,
		Dive,
		Resting,
		Dead
	}

	internal enum Holder
	{
		None,
		Arm,
		Capstan
	}
}
