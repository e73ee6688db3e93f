// Stand-in for the game client; not the game. With --validate it exits 0; otherwise it runs until Enter.
if (args.Contains("--validate")) return 0;
Console.WriteLine("Cliente do jogo (substituto) em execução. Pressione Enter para sair.");
Console.ReadLine();
return 0;
