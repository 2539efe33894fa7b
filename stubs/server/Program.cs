// Stand-in du serveur de jeu : le vrai serveur est un hôte qui ne fait pas partie de ce projet.
// Il joue une partie contre un seul client, sans rien vérifier, pour que le client puisse tourner.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Server
{
    /// <summary>
    /// Serves one client on the loopback port: reads a 3-byte header and a length-prefixed name,
    /// sends a fixed setup of SET, HUM, HME and MAP, then each turn sends UPD with the cells
    /// touched by the previous turn's moves, reads 5-byte moves and shifts vampire counts by them,
    /// and sends END after the given number of turns.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage:");
                Console.WriteLine("server.exe <port> <x> <y> <tours>");
                Environment.Exit(-1);
            }

            int port = Int32.Parse(args[0]);
            byte x = Byte.Parse(args[1]);
            byte y = Byte.Parse(args[2]);
            int tours = Int32.Parse(args[3]);

            /* Carte : humains, vampires, loups-garous par cellule ; le client joue les vampires */
            byte[,,] carte = new byte[256, 256, 3];
            carte[4, 0, 0] = 3;
            carte[0, 4, 0] = 5;
            carte[x, y, 1] = 4;

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("En attente du client sur le port " + port);
            Socket socket = listener.AcceptSocket();

            /* Presentation */
            Lire(socket, 3);
            Console.WriteLine("Nom: " + Encoding.ASCII.GetString(Lire(socket, Lire(socket, 1)[0])));

            /* Grille 10 x 5 : le premier octet est la largeur (x), le second la hauteur (y) */
            List<byte> envoi = new List<byte>();
            envoi.AddRange(Encoding.ASCII.GetBytes("SET"));
            envoi.AddRange(new byte[] { 10, 5 });
            envoi.AddRange(Encoding.ASCII.GetBytes("HUM"));
            envoi.AddRange(new byte[] { 2, 4, 0, 0, 4 });
            envoi.AddRange(Encoding.ASCII.GetBytes("HME"));
            envoi.AddRange(new byte[] { x, y });
            envoi.AddRange(Encoding.ASCII.GetBytes("MAP"));
            envoi.Add(3);
            Cellule(envoi, carte, 4, 0);
            Cellule(envoi, carte, 0, 4);
            Cellule(envoi, carte, x, y);
            socket.Send(envoi.ToArray());

            /* Boucle de jeu */
            List<byte[]> modifiees = new List<byte[]>();
            for (int tour = 0; tour < tours; tour++)
            {
                envoi.Clear();
                envoi.AddRange(Encoding.ASCII.GetBytes("UPD"));
                envoi.Add((byte)modifiees.Count);
                foreach (byte[] cellule in modifiees)
                {
                    Cellule(envoi, carte, cellule[0], cellule[1]);
                }
                socket.Send(envoi.ToArray());
                modifiees.Clear();

                Lire(socket, 3);
                int n = Lire(socket, 1)[0];
                for (int i = 0; i < n; i++)
                {
                    byte[] m = Lire(socket, 5);
                    Console.WriteLine(m[0] + "," + m[1] + " -> " + m[3] + "," + m[4] + " (" + m[2] + ")");
                    carte[m[0], m[1], 1] -= m[2];
                    carte[m[3], m[4], 1] += m[2];
                    modifiees.Add(new byte[] { m[0], m[1] });
                    modifiees.Add(new byte[] { m[3], m[4] });
                }
            }

            socket.Send(Encoding.ASCII.GetBytes("END"));
            socket.Close();
            listener.Stop();
        }

        private static byte[] Lire(Socket socket, int n)
        {
            byte[] buffer = new byte[n];
            while (socket.Available < n) { System.Threading.Thread.Sleep(10); }
            socket.Receive(buffer, n, SocketFlags.None);
            return buffer;
        }

        private static void Cellule(List<byte> envoi, byte[,,] carte, byte cx, byte cy)
        {
            envoi.AddRange(new byte[] { cx, cy, carte[cx, cy, 0], carte[cx, cy, 1], carte[cx, cy, 2] });
        }
    }
}
