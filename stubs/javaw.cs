// Stand-in for the launcher's bundled Java runtime (runtime/bin/javaw.exe) and the launcher it would run:
// it prints the arguments it was started with and its working folder.
class Javaw {
    static void Main(string[] args) {
        System.Console.WriteLine("javaw " + string.Join(" ", args) + " in " + System.Environment.CurrentDirectory);
    }
}
