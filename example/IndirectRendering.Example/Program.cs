System.Console.WriteLine("IndirectRendering example: written next.");
