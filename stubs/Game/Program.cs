// Stand-in para o cliente do jogo, nao e o jogo: mostra os argumentos e espera Enter,
// para o launcher abrir (Jogar) e o vigia de jogo aberto ver o processo.
Console.WriteLine("BravoFen Game (stand-in) " + string.Join(" ", args));
Console.WriteLine("Enter fecha.");
Console.ReadLine();
