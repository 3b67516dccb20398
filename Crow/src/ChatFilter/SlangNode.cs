/*
 * Trie node for SlangFilter: children sit in a Hashtable keyed by character, and IsLeafNode marks
 * where a registered word ends.
 */
using System.Collections;
using UnityEngine;

namespace ChatFilter
{
    class SlangNode
    {
        Hashtable m_Hash = new Hashtable();
        bool m_IsLeafNode;

        public bool IsLeafNode
        {
            get { return m_IsLeafNode; }
            set { m_IsLeafNode = value; }
        }

        //-------------------------------------------------------------
        public SlangNode AddChild(char ch)
        {
            // Reuses an existing child, so words with a shared prefix share nodes and re-adding a
            // word changes nothing.
            SlangNode childNode = FindChild(ch);

            if (childNode == null)
            {
                childNode = new SlangNode();
                m_Hash.Add(ch, childNode);
            }

            return childNode;
        }

        //-------------------------------------------------------------
        public SlangNode FindChild(char ch)
        {
            foreach (var key in m_Hash.Keys)
            {
                if (key.Equals(ch))
                {
                    return m_Hash[key] as SlangNode;
                }
            }

            return null;
        }

    }
}
