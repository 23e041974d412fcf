using System;
using Android.App;
using SQLite;

namespace WashApp
{
    public class MainActivity : Activity
    {
        // Payment environment of the user's vendor (its penv), sent with the payment calls.
        public static String paymentEnvironment;

        /// <summary>
        /// The local user and the vendor of the user's contract, read by loadMasterData.
        /// </summary>
        [Table("Userdata")]
        public class Userdata
        {
            [PrimaryKey]
            [MaxLength(50)]
            public string Username { get; set; }
            [MaxLength(20)]
            public string VendorId { get; set; }
        }
    }
}
