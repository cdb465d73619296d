/*
 * Moves the file or folder named by the first command-line argument to the path in the second, and
 * prints any failure as an error message instead of crashing.
 */
namespace velrito.core
{
    class MoveUtil
    {
        static void Main(string[] args)
        {
            // Fewer than two arguments throws IndexOutOfRangeException, which the catch below
            // prints; a source that is neither a file nor a folder is ignored without output.
            try
            {
                // Try to move a file
                if (System.IO.File.Exists(args[0]))
                {
                    System.IO.File.Move(args[0], args[1]);
                }
                // Try to move a folder
                else if (System.IO.Directory.Exists(args[0]))
                {
                    System.IO.Directory.Move(args[0], args[1]);
                }
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
            }
        }
    }
}
