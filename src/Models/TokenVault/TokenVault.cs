/*
 * Shapes for the token-vault JSON. TokenVaultResponse lists vaults under info, and FieldsResponse
 * lists a vault's fields, where each Field carries the users granted on it and the masks defined
 * for it. The two ForCreate classes hold what a new vault or field is given, both tied to a
 * merchant_id.
 */
using System.Collections.Generic;

namespace backstage.Models.TokenVault
{
    public class TokenVaultResponse
    {
        public int r { get; set; }
        public List<Vault> info { get; set; } = new List<Vault>();
    }

    public class Vault
    {
        public int vault_id { get; set; }
        public int merchant_id { get; set; }
        public string? name { get; set; }
        public string? desc { get; set; }
        public string? type { get; set; }
        public string? created { get; set; }
        public int enabled { get; set; }
        public int tokenCount { get; set; }
        public int userCount { get; set; }
    }

    public class TokenVaultForCreate
    {
        public int merchant_id { get; set; }
        public string? name { get; set; }
        public string? desc { get; set; }
        public string? type { get; set; }
    }

    public class FieldsResponse
    {
        public int r { get; set; }
        /// <summary>
        /// fields starts as an empty list, so a reply without a fields key still reads as zero
        /// fields, while failInfo stays null in that case.
        /// </summary>
        public List<Field> fields { get; set; } = new List<Field>();
        public List<string>? failInfo { get; set; }
    }

    public class Field
    {
        public int id { get; set; }
        public string? name { get; set; }
        public string? format_exp { get; set; }
        public List<FieldUser> users { get; set; } = new List<FieldUser>();
        public List<Mask> masks { get; set; } = new List<Mask>();
    }

    public class FieldUser
    {
        public int uid { get; set; }
        public List<int> masks { get; set; } = new List<int>();
        public string? masksText { get; set; }
        public string? masksSettingText { get; set; }
    }

    public class Mask
    {
        public int id { get; set; }
        public string? name { get; set; }
        public int type { get; set; }
        /// <summary>
        /// setting is plain text; the mask tests expect JSON such as {"up":4,"min":0,"max":6} in
        /// it.
        /// </summary>
        public string? setting { get; set; }
    }

    public class FieldForCreate
    {
        public int merchant_id { get; set; }
        public int vault_id { get; set; }
        public string? name { get; set; }
        public string? format_exp { get; set; }
    }
}
