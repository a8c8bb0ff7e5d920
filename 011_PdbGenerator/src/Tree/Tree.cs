/*
 * Holds assembly dependencies in a first-child, next-sibling linked tree. Each Node keeps a parent
 * link, a link to its first child and a link to its next sibling, so a node's children are reached
 * by following sibling links from m_child. Dependency adds assembly identity fields to a node
 * whose id is the assembly name.
 */
using System;

namespace PdbGenerator.Tree
{
    /// <summary>
    /// Stores the identity parts of one assembly; its getters are private, so they are reachable
    /// only inside this class.
    /// </summary>
    class Dependency : Tree.Node
    {
        private string m_name = string.Empty;
        private string m_version = string.Empty;
        private string m_publicKeyToken = string.Empty;
        private string m_culture = string.Empty;

        public Dependency(string _name, string _version, string _publicKeyToken, string _culture) : base(_name)
        {
            m_name = _name;
            m_version = _version;
            m_publicKeyToken = _publicKeyToken;
            m_culture = _culture;
        }


        private string Name
        {
            get
            {
                return m_name;
            }
        }

        private string Version
        {
            get
            {
                return m_version;
            }
        }

        private string PublicKeyToken
        {
            get
            {
                return m_publicKeyToken;
            }
        }

        private string Culture
        {
            get
            {
                return m_culture;
            }
        }
    }

    class Node
    {
        private Node m_parent;
        private Node m_child;
        /// <summary>
        /// Link to the next sibling in the parent's child list; null on the last child.
        /// </summary>
        private Node m_firstSibling;
        /// <summary>
        /// Identity that RemoveChild compares to find a child; nothing here requires it to be
        /// unique.
        /// </summary>
        private string m_id = "";

        public Node(string _id)
        {
            m_id = _id;
        }

        // Add an child to this node.
        public void AddChild(Node _child)
        {
            // Set the childs parent to this node.
            _child.m_parent = this;

            // New children go to the end of the chain, so insertion order is kept: adding A, then
            // B, then C gives A, B, C.
            if(m_child == null)
            {
                // if no children, set this as the first child.
                m_child = _child;
            }
            else
            {
                // Find the youngest sibling
                Node sibling = m_child;

                while(sibling.m_firstSibling != null)
                {
                    sibling = sibling.m_firstSibling;
                }

                sibling.m_firstSibling = _child;
            }
            
        }

        /// <summary>
        /// Unlinks the first child whose id equals _child's id, which need not be the same object.
        /// If none matches, the loop reaches the end of the chain and nothing changes. With
        /// children A, B, C, removing B links A to C, and removing A makes B the first child.
        /// </summary>
        public void RemoveChild(Node _child)
        {
            Node sibling = m_child;
            Node previousSibling = null;
            bool done = false;

            while (!done)
            {
                if(sibling != null)
                {
                    if(sibling.m_id == _child.m_id)
                    {
                        // This is the child to remove.

                        sibling.m_parent = null;

                        // Don't orphan the youngest sibling.
                        if(previousSibling != null)
                        {
                            previousSibling.m_firstSibling = sibling.m_firstSibling;
                        }
                        else
                        {
                            m_child = sibling.m_firstSibling;
                        }

                        // Clears the removed node's sibling link so it no longer carries the rest
                        // of the chain with it.
                        sibling.m_firstSibling = null;
                        done = true;
                    }
                    else
                    {
                        previousSibling = sibling;
                        sibling = sibling.m_firstSibling;
                    }
                }
                else
                {
                    done = true;
                }
            }
        }
    }
}
