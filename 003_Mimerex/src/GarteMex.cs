/*
 * Checks that the database matches this program by reading the first row of tDb, turning its
 * version into text, and comparing that text with CurrentGarteMex. On a mismatch it returns false
 * with an error message.
 */
using System;
using Microsoft.Data.SqlClient;

namespace Mimerex
{
    public class GarteMex
    {
        public const string CurrentGarteMex = "112dev";
        public const string CurrentMimerexVersion = "MIMEREX 11.2 DEV";


        public static bool CheckDbVersion(SqlConnection con, out string errMsg)
        {
            string dbVersion="";
            using(SqlCommand com=new SqlCommand("SELECT * FROM tDb", con))
            {
                using(SqlDataReader dr = com.ExecuteReader())
                {
                    bool hasRow = dr.Read();

                    // A missing row or a non-integer iDbVersion counts as 0, so an empty tDb
                    // reports version 0.
                    int iDbVersion=hasRow ? ((dr["iDbVersion"] as int?)??0) : 0;
                    if( iDbVersion==100)        // strings were introduced in iDbVersion=100
                        dbVersion=dr["Version"].ToString();
                    else
                         dbVersion=string.Format("{0}", iDbVersion);
                }
            }

            // Only a row with iDbVersion 100 can match, because any other value becomes digits
            // such as "99".
            if( dbVersion==CurrentGarteMex )
            {
                errMsg="";
                return true;
            }
              
            errMsg=string.Format("Error: Database is version {0}, program requires version {1}", dbVersion, CurrentGarteMex); 
            return false;
        }

       
   }
}
