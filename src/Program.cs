namespace Domino
{
#if WINDOWS || XBOX
	static class Program
	{
		static void Main(string[] args)
		{
			using (DominoGame game = new DominoGame())
			{
				game.Run();
			}
		}
	}
#endif
}
