// Stand-in for the client program that ncalldn updates and starts; it is not part of ncalldn.
// When started it appends the folder it was started in to client.started in that folder.
namespace client {
    static class Client {
        static void Main() {
            string dir = System.Environment.CurrentDirectory;
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "client.started"),
              dir + System.Environment.NewLine);
        }
    }
}
