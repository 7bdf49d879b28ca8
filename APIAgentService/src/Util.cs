using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using APIAgentService;

namespace org.daldalio.util
{
    public static class Util
    {
        // The devices of this service, kept for its life
        private static SupremaController devices;

        // Runs a statement on the project's database (connection string "Security" of the service's config)
        public static int execSql(string sql)
        {
            // Throws when the config has no "Security" entry. Returns the number of affected rows,
            // or -1 for statements that change no rows.
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Security"].ConnectionString))
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(sql, connection))
                    return command.ExecuteNonQuery();
            }
        }

        // Creates and initialises both SDK libraries
        public static void instanciateDevice()
        {
            // The empty collection creates no SDK object. Each call below fills one slot and
            // prints its error text, or nothing on success.
            devices = new SupremaController(new NameValueCollection());
            System.Console.Write(devices.Initialise_BSSDK(new NameValueCollection { { "moduletype", "SUPREMA" } }));
            System.Console.Write(devices.Initialise_BSSDK(new NameValueCollection { { "moduletype", "SUPREMA_SDK2" } }));
        }
    }
}
