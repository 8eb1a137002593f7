/*
 * Holds feature flags as plain objects and reads and writes the FeatureFlag table through static
 * methods that each use a DataStore connection. Flags are identified by FlagName, which every
 * lookup, update and delete uses as its key. GetFlagEnabledState gives a single on/off answer that
 * treats an unknown flag as off. GetAllFeatureFlags loads every row into a list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace GalneZo.Common.DataAccess;

public class FeatureFlag
{
    public string FlagName { get; set; }

    public string Description { get; set; }

    public bool Enabled { get; set; }
    
    public DateTime CreationDate { get; set; }

    /// <summary>
    /// Builds one object per row by reading columns by name, so the SELECT * column order does not
    /// matter.
    /// </summary>
    public static List<FeatureFlag> GetAllFeatureFlags()
    {
        var flagsList = new List<FeatureFlag>();

        using (var conn = DataStore.GetConnection())
        using (var cmd = DataStore.GetCommand("SELECT * FROM FeatureFlag", conn))
        {
            conn.Open();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A NULL Description comes back as DBNull rather than null, so ?. does not
                    // catch it and DBNull.ToString() yields an empty string.
                    var flag = new FeatureFlag
                    {
                        FlagName = reader["FlagName"].ToString(),
                        Description = reader["Description"]?.ToString(),
                        Enabled = Convert.ToBoolean(reader["Enabled"]),
                        CreationDate = Convert.ToDateTime(reader["CreationDate"])
                    };
                    flagsList.Add(flag);
                }
            }

            conn.Close();
        }

        return flagsList;
    }

    public static bool GetFlagEnabledState(string flagName)
    {
        var currentStatus = false;
        using (var conn = DataStore.GetConnection())
        using (var cmd = DataStore.GetCommand("SELECT Enabled FROM FeatureFlag WHERE FlagName = @FlagName", conn))
        {
            cmd.Parameters.AddWithValue("@FlagName", flagName);
            conn.Open();
            // ExecuteScalar gives null when no row matches, so a flag name that is not in the
            // table reads as disabled.
            var result = cmd.ExecuteScalar();
            conn.Close();
            if (result != null)
            {
                currentStatus = Convert.ToBoolean(result);
            }
        }

        return currentStatus;
    }

    /// <summary>
    /// CreationDate is always stamped with the current UTC time rather than taken from the caller.
    /// A null description is stored as SQL NULL.
    /// </summary>
    public static void AddFeatureFlag(string flagName, string description, bool enabled)
    {
        using var conn = DataStore.GetConnection();
        using var cmd = DataStore.GetCommand("INSERT INTO FeatureFlag (FlagName, Description, Enabled, CreationDate) VALUES (@FlagName, @Description, @Enabled, @CreationDate)", conn);
        cmd.Parameters.AddWithValue("@FlagName", flagName);
        cmd.Parameters.AddWithValue("@Description", description ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@Enabled", enabled);
        cmd.Parameters.AddWithValue("@CreationDate", DateTime.UtcNow);
        conn.Open();
        cmd.ExecuteNonQuery();
        conn.Close();
    }
    
    /// <summary>
    /// A name that matches nothing deletes no rows and returns normally.
    /// </summary>
    public static void DeleteFeatureFlag(string flagName)
    {
        using var conn = DataStore.GetConnection();
        using var cmd = DataStore.GetCommand("DELETE FROM FeatureFlag WHERE FlagName = @FlagName", conn);
        cmd.Parameters.AddWithValue("@FlagName", flagName);
        conn.Open();
        cmd.ExecuteNonQuery();
        conn.Close();
    }
    
    /// <summary>
    /// Only the Enabled column changes. An unknown name updates no rows and raises no error.
    /// </summary>
    public static void UpdateFeatureFlagToggleState(string flagName, bool enabled)
    {
        using var conn = DataStore.GetConnection();
        using var cmd = DataStore.GetCommand("UPDATE FeatureFlag SET Enabled = @Enabled WHERE FlagName = @FlagName", conn);
        cmd.Parameters.AddWithValue("@Enabled", enabled);
        cmd.Parameters.AddWithValue("@FlagName", flagName);
        conn.Open();
        cmd.ExecuteNonQuery();
        conn.Close();
    }
}
