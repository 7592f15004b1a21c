namespace Gartetix.GartetixX.Coop
{
    public class Coop
    {
        public static Coop Instance { get; } = new Coop();

        /// <summary>Wird vom Programm beim Start gesetzt.</summary>
        public string GartetixXDatabaseConnectionString { get; set; }
    }
}
