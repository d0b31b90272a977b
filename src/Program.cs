namespace Domino
{
#if WINDOWS || XBOX || LINUX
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
