/*
 * Program entry point; Main only constructs Cmd_OTA_Tools with the command-line arguments.
 */
namespace CMD_OTA_TOOLS
{
    class Program
    {
        static void Main(string[] args)
        {
            new Cmd_OTA_Tools(args);
        }
    }
}
