/*
 * Holds the row type and table wrapper used by friend lists built on CustomList. Data keeps one
 * user's fields as BackendCustom.Data wrappers, plus a local category and a connection flag. Table
 * groups an array of rows, and its category setter stamps one category on every row at once.
 */
using System.Text;
using UnityEngine.UI;

public class FriendList : CustomList<FriendList.Data>
{
    public enum Category
    {
        None,
        FriendList,
        Received,
        Sent,
        Recommend,
        Search,
    }

    public class Data
    {
        public BackendCustom.Data inDate;
        public BackendCustom.Data nickname;
        public BackendCustom.Data lastLogin;
        public BackendCustom.Data createdAt;
        public Category category;
        public bool isConnect;

        /// <summary>
        /// Creates every wrapper so later code can read or assign .S on any field without a null
        /// check.
        /// </summary>
        public Data()
        {
            inDate = new BackendCustom.Data();
            nickname = new BackendCustom.Data();
            lastLogin = new BackendCustom.Data();
            createdAt = new BackendCustom.Data();
        }

        public Data(string inDate)
        {
            this.inDate = new BackendCustom.Data();
            nickname = new BackendCustom.Data();
            lastLogin = new BackendCustom.Data();
            createdAt = new BackendCustom.Data();
            // Only the inDate wrapper receives a value; the other three wrappers stay empty.
            this.inDate.S = inDate;
        }

        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("inDate : ");
            result.Append(inDate);
            result.Append(" | nickname : ");
            result.Append(nickname);
            result.Append(" | lastLogin : ");
            result.Append(lastLogin);
            result.Append(" | createdAt : ");
            result.Append(createdAt);
            result.Append(" | category : ");
            result.Append(category);
            return result.ToString();
        }
    }

    public class Table
    {
        public Data[] rows;

        /// <summary>
        /// Write-only: assigning a value sets it on each row, so assigning Received to a three-row
        /// table marks all three rows Received. Every entry in rows must be non-null.
        /// </summary>
        public Category category
        {
            set
            {
                for (int i = 0; i < rows.Length; i++)
                {
                    rows[i].category = value;
                }
            }
        }

        /// <summary>
        /// Produces a header line with the row count, then one line per row in the form index | row
        /// text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("rows.Length : ");
            result.Append(rows.Length);

            for (int i = 0; i < rows.Length; i++)
            {
                result.AppendLine();
                result.Append(i);
                result.Append(" | ");
                result.Append(rows[i].ToString());
            }

            return result.ToString();
        }
    }
}
