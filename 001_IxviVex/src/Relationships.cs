/*
 * Looks up Act framework associations of a contact and selects them by their Role field. Each
 * method obtains the association manager for the contact paired with itself through the ActLibrary
 * given to the constructor, then scans that contact's associations. The methods differ in how a
 * role matches and whether they return a flag, the first contact, every contact or the
 * associations themselves; contacts are taken from EntityTwo.
 */
using System;
using System.Collections.Generic;
using Act.Framework.Contacts;
using Act.Framework.Associations;
using Act.Framework.MutableEntities;

namespace IxviVex
{
	public class Relationships
	{
		private readonly ActLibrary _act;
		private ActLibrary act
		{
			get
			{
				return _act;
			}
		}

		public Relationships(ActLibrary actLibrary)
		{
			_act = actLibrary;
		}

		public bool relationshipExists(Contact _Contact, string _Role)
		{
			// The role must be stored as a string and equal _Role exactly; any other stored type
			// counts as no match.
			Association[] associations = act.actfwk.Associations.GetAssociationManager((MutableEntity)_Contact, (MutableEntity)_Contact).GetAssociations((MutableEntity)_Contact);
			for (int i = 0; i < associations.Length; i++)
			{
				Association association = associations[i];
				if ((association.Fields[StandardField.Role] as string) == _Role)
				{
					return true;
				}
			}
			return false;
		}

		public Association[] getRelatedContacts(Contact _Contact)
		{
			return act.actfwk.Associations.GetAssociationManager((MutableEntity)_Contact, (MutableEntity)_Contact).GetAssociations((MutableEntity)_Contact);
		}

		public Contact getRelatedContact(Contact _Contact, string _Role)
		{
			Association[] associations = act.actfwk.Associations.GetAssociationManager((MutableEntity)_Contact, (MutableEntity)_Contact).GetAssociations((MutableEntity)_Contact);
			for (int j = 0; j < associations.Length; j++)
			{
				Association association = associations[j];
				try
				{
					// Substring match with first hit winning, so "Manager" also matches "Assistant
					// Manager"; an exception on one association is swallowed and the scan goes on.
					if (association.Fields[StandardField.Role] != null && association.Fields[StandardField.Role].ToString().Contains(_Role))
					{
						// Yields null when EntityTwo is not a Contact, which the caller cannot
						// tell apart from no match.
						return association.EntityTwo as Contact;
					}
				}
				catch
				{
				}
			}
			return null;
		}

		public List<Contact> getRelatedContacts(Contact _Contact, string _Role)
		{
			List<Contact> list = new List<Contact>();
			foreach (Association item in act.actfwk.Associations.GetAssociationManager((MutableEntity)_Contact, (MutableEntity)_Contact).GetAssociations((MutableEntity)_Contact))
			{
				// Matches the whole role or one of its " & " separated parts, so "Spouse &
				// Partner" matches "Spouse" or "Partner" but not "Spouse &"; a non-Contact
				// EntityTwo adds a null entry.
				if (item.Fields[StandardField.Role] != null && (item.Fields[StandardField.Role].ToString() == _Role || Array.IndexOf(item.Fields[StandardField.Role].ToString().Split(new string[] { " & " }, StringSplitOptions.None), _Role) >= 0))
				{
					list.Add(item.EntityTwo as Contact);
				}
			}
			return list;
		}

		public List<Association> getRelationships(Contact _Contact, string _Role)
		{
			List<Association> list = new List<Association>();
			foreach (Association item in act.actfwk.Associations.GetAssociationManager((MutableEntity)_Contact, (MutableEntity)_Contact).GetAssociations((MutableEntity)_Contact))
			{
				// Uses the same role test as getRelatedContacts but keeps the association, so
				// callers still see both entities and all fields.
				if (item.Fields[StandardField.Role] != null && (item.Fields[StandardField.Role].ToString() == _Role || Array.IndexOf(item.Fields[StandardField.Role].ToString().Split(new string[] { " & " }, StringSplitOptions.None), _Role) >= 0))
				{
					list.Add(item);
				}
			}
			return list;
		}
	}
}
