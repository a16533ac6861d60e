// Stand-in de Oblivio.exe, l'application de DALMEVIK que l'installateur embarque et qui n'est pas
// disponible ici. Il ne fait que ce que l'installateur attend de l'application : tourner jusqu'à
// recevoir la ligne QUIT sur le tube nommé « Oblivio. » + SID de l'utilisateur (Installer.StopRunningApp).
// Les arguments écrits par l'installateur (--open "fichier", --agent) sont ignorés.
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace Oblivio
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string pipe = "Oblivio." + WindowsIdentity.GetCurrent().User.Value;
            while (true)
            {
                using (var server = new NamedPipeServerStream(pipe, PipeDirection.In))
                {
                    server.WaitForConnection();
                    using (var reader = new StreamReader(server))
                        if (reader.ReadLine() == "QUIT") return 0;
                }
            }
        }
    }
}
