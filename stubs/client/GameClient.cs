// Stand-in do client do jogo (nao e o jogo): ao ser iniciado, grava em client.log uma linha
// com o nome do proprio executavel e a pasta de trabalho, e termina.
using System;
using System.IO;
using System.Reflection;

namespace BrilaVel {
    static class GameClient {
        static void Main() {
            string line = Path.GetFileName(Assembly.GetExecutingAssembly().Location) + " iniciado em " + Environment.CurrentDirectory;
            File.AppendAllText("client.log", line + Environment.NewLine);
        }
    }
}
