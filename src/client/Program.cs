/*
 * A console client connects over TCP to a game server, sends its name, reads the SET, HUM, HME and
 * MAP setup messages in that order, then answers each UPD with a MOV until END arrives. Every
 * message starts with three ASCII letters followed by raw bytes, and all replies are read into one
 * reused 2048-byte buffer. Before each Receive, Main polls socket.Available until the whole
 * expected length is buffered. Move builds the outgoing frame that shuttles between a home cell
 * and one neighbour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OscillatingClient
{
    /// <summary>
    /// Cell position held as two bytes, the same form used on the wire.
    /// </summary>
    public class Coordinate
    {
        public byte X { get; set; }
        public byte Y { get; set; }
    }

    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                // Usage
                Console.WriteLine("Usage:");
                Console.WriteLine("client.exe <nom> <ip> <port>");
                Environment.Exit(-1);
            }

            IPAddress ip;
            if (!IPAddress.TryParse(args[1], out ip))
            {
                Console.WriteLine("Adresse ip incorrecte");
                Environment.Exit(-1);
            }
            int port;
            if (!Int32.TryParse(args[2], out port))
            {
                Console.WriteLine("Port incorrect");
                Environment.Exit(-1);
            }

            string nom = args[0];
            // The name length is sent as a single byte after NME, so it must not exceed 255.
            if (nom.Length > 255)
            {
                Console.WriteLine("Nom incorrect");
                Environment.Exit(-1);
            }

            IPEndPoint ipe = new IPEndPoint(ip, port);

            /* Connexion */
            Console.WriteLine("Connexion en cours");
            Socket socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(ipe);

            /* Presentation */
            Console.WriteLine("Envoi de NME");
            socket.Send(Encoding.ASCII.GetBytes("NME"));
            // One-byte length prefix, then one ASCII byte per character of the name.
            socket.Send(new byte[] { (byte)nom.Length });
            socket.Send(Encoding.ASCII.GetBytes(nom));

            while (socket.Available < 5) { System.Threading.Thread.Sleep(10); }

            byte[] buffer = new byte[2048];
            socket.Receive(buffer, 5, SocketFlags.Partial);
            if (Encoding.ASCII.GetString(buffer, 0, 3) != "SET")
                throw new Exception("Erreur, attendu: SET");

            // SET carries the map width and height in its fourth and fifth bytes.
            byte Width = buffer[3];
            byte Height = buffer[4];

            /* Header map */
            while (socket.Available < 4) { System.Threading.Thread.Sleep(100); }

            socket.Receive(buffer, 4, SocketFlags.Partial);
            if (Encoding.ASCII.GetString(buffer, 0, 3) != "HUM")
                throw new Exception("Erreur, attendu: HUM");


            // The fourth HUM byte is an entry count, and each entry takes two bytes, which are
            // read and dropped; a count of 3 waits for 6 bytes.
            while (socket.Available < (buffer[3] * 2)) { System.Threading.Thread.Sleep(100); }

            socket.Receive(buffer, (buffer[3] * 2), SocketFlags.Partial);
            

            /* Choix cellules */
            Coordinate[] cellules = new Coordinate[2];

            while (socket.Available < 5) { System.Threading.Thread.Sleep(100); }
            socket.Receive(buffer, 5, SocketFlags.Partial);

            if (Encoding.ASCII.GetString(buffer, 0, 3) != "HME")
                throw new Exception("Erreur, attendu: HME");

            // HME gives the home cell, which is the first of the two cells the client alternates
            // between.
            cellules[0] = new Coordinate()
            {
                X = buffer[3],
                Y = buffer[4]
            };

            byte predefX = buffer[3];
            byte predefY = buffer[4];

            // Scans offsets -1..1 on X, then on Y, and keeps the first one in 0..Width and
            // 0..Height that is not the home cell itself. For home (0,0), iX=-1 is rejected, then
            // at iX=0, iY=-1 fails, iY=0 is the cell itself, and iY=1 gives (0,1).
            for (int iX = -1; iX <= 1; iX++)
            {
                if (predefX + iX >= 0 && predefX + iX <= Width)
                {
                    for (int iY = -1; iY <= 1; iY++)
                    {
                        if (predefY + iY >= 0 && predefY + iY <= Height && (iX != 0 || iY != 0))
                        {
                            cellules[1] = new Coordinate() { X = (byte)(predefX + iX), Y = (byte)(predefY + iY) };
                            break;
                        }
                    }

                    // Leaves the outer loop once the inner loop has found a neighbour.
                    if (cellules[1] != null) break;
                }
            }

            /* Réception de la MAP */
            while (socket.Available < 4) { System.Threading.Thread.Sleep(100); }

            socket.Receive(buffer, 4, SocketFlags.Partial);
            if (Encoding.ASCII.GetString(buffer, 0, 3) != "MAP")
                throw new Exception("Erreur, attendu: MAP");


            // MAP holds count times five bytes, all read and dropped.
            while (socket.Available < (buffer[3] * 5)) { System.Threading.Thread.Sleep(100); }
            socket.Receive(buffer, (buffer[3] * 5), SocketFlags.Partial);
            int tour = 0;

            /* Boucle de jeu */
            while(true)
            {
                while(socket.Available < 3) { System.Threading.Thread.Sleep(100); }
                socket.Receive(buffer, 3, SocketFlags.Partial);

                string commande = Encoding.ASCII.GetString(buffer, 0, 3);
                // END ends the game loop; any command other than UPD throws.
                if (commande == "END") break;
                if (commande != "UPD") throw new Exception("Erreur protocole, attendu : UPD");

                while (socket.Available < 1) { System.Threading.Thread.Sleep(100); }
                socket.Receive(buffer, 1, SocketFlags.Partial);

                // UPD's count byte is followed by five bytes per changed cell, which are read and
                // discarded.
                if(buffer[0] > 0)
                {
                    Console.WriteLine("Cellules modifiées:");
                    while (socket.Available < (buffer[0] * 5)) { System.Threading.Thread.Sleep(100); }
                    socket.Receive(buffer, (buffer[0] * 5), SocketFlags.Partial);
                }



                System.Threading.Thread.Sleep(2000);
                // The parity of tour swaps direction: turn 0 moves from home to the neighbour,
                // turn 1 moves back.
                socket.Send(Move(cellules[tour % 2], cellules[(tour + 1) % 2]));
                tour++;
            }
        }

        /// <summary>
        /// Builds a 9-byte frame of "MOV", then 1 and the from cell, then 1 and the to cell.
        /// </summary>
        private static byte[] Move(Coordinate from, Coordinate to)
        {
            List<byte> buffer = new List<byte>();
            buffer.AddRange(Encoding.ASCII.GetBytes("MOV"));
            buffer.Add(1);
            buffer.Add(from.X);
            buffer.Add(from.Y);
            buffer.Add(1);
            buffer.Add(to.X);
            buffer.Add(to.Y);

            return buffer.ToArray();
        }
    }
}
