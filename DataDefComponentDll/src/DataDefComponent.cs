/*
 * Reads a database definition XML file and answers per-app, per-table queries about it, returning
 * definition text with tab characters removed, or lists of table names. setDataDefFile must run
 * first: it parses the file twice, into an XPathDocument that only the two count methods use and
 * an XmlDocument that all other queries use, so later edits to the file are not seen until it is
 * loaded again. Each query builds an XPath that picks dbObject elements whose apps attribute
 * contains the app ID as a substring and, where a table is given, whose name attribute equals it
 * exactly. Methods ending in Comp mirror a plain sibling, and some of them throw where the sibling
 * returns a placeholder, an empty string or an empty array.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;

namespace DataDefComponentDll {
// ---------------------------------------------------------------------------
// DataDefComponent

public class DataDefComponent : IDataDefComponent {
	// Private data.
	private XPathDocument  mXPDefDoc;
	/// <summary>
	/// Both fields stay null until setDataDefFile runs, so any query called earlier throws
	/// NullReferenceException.
	/// </summary>
	private	XmlDocument		mXmlDefDoc;	

	// ---------------------------------------------------------------------------
	// DataDefComponent

	public DataDefComponent() {
	}	// DataDefComponent

	#region IDataDefComponent interface.

	/// <summary>
	/// Calling this again replaces both parsed documents; a missing or malformed file throws from
	/// the XPathDocument constructor before either field is assigned.
	/// </summary>
	public void setDataDefFile(string xmlDefFile) {
		mXPDefDoc = new XPathDocument(xmlDefFile);
		mXmlDefDoc = new XmlDocument();
		mXmlDefDoc.Load( xmlDefFile );
	}	// setDataDefFile

	public int countTableDefs(string appID) {
		// Create an XPathNavigator.
		XPathNavigator xpNav = mXPDefDoc.CreateNavigator();

		// Select all the objects.
		string xp = string.Format("datadef/dbObject[contains(@apps,'{0}')]", appID);
		// This path starts at the document root, so it counts only when the root element is named
		// datadef, while the XmlDocument queries start from DocumentElement and accept any root
		// name; since contains is a substring test, appID "A" matches both apps="A,B" and
		// apps="BA".
		XPathNodeIterator iter = xpNav.Select(xp);

		// Count the matching objects.
		int count = iter.Count;
		return count;
	}  // countTableDefs

	public int countIndexDefs(string appID, string tableName) {
		// Create an XPathNavigator.
		XPathNavigator xpNav = mXPDefDoc.CreateNavigator();

		// Select all the index definitions.
		string xp = string.Format("datadef/dbObject[contains(@apps,'{0}') and @name='{1}']/dbIndex", appID, tableName);
		// If several dbObject elements share this name and app, their dbIndex children are all
		// counted together.
		XPathNodeIterator iter = xpNav.Select(xp);

		// Count the matching indices.
		int count = iter.Count;
		return count;
	}  // countIndexDefs

	public string getAllDefs(string appID, string tableName) {
		// When no dbTable matches, this placeholder stays at the head of the result and the later
		// sections are still appended after it.
		string defs = "No table definition.\r\n";

		// Get the root, working doc.
		XmlElement root = mXmlDefDoc.DocumentElement;

		// First the table def.
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/dbTable",appID, tableName);
		// SelectSingleNode keeps only the first matching dbTable in document order.
		XmlNode node = root.SelectSingleNode(xp);
		if( node != null ) {
			defs = node.InnerText.Replace("\t","");
		}

		// Then the sql commands.
		xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/sqlCommand[contains(@apps, '{0}')]",appID, tableName);
		XmlNodeList nodes = root.SelectNodes(xp);
		if( nodes.Count > 0 ) {
			// The order attribute numbers the commands of every app, so the array holds them all.
			string allXp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/sqlCommand",appID, tableName);
			string[] cmds = new string[root.SelectNodes(allXp).Count];
			// idx only moves forward through the loop, so each unordered command lands after the
			// previous unordered one.
			int idx = 0;
			// Place all the statements in the array.
			foreach( XmlNode n in nodes ) {

				// This node may have an order attribute.
				XmlAttributeCollection attColl = n.Attributes;
				XmlNode attNode = attColl.GetNamedItem("order");
				if( attNode != null ) {
					string order = attNode.Value;
					// The order attribute is 1-based: order="1" lands in slot 0. A value of zero,
					// a value above the command count of all apps, or a non-number throws here.
					int pos = int.Parse(order);
					cmds[pos-1] = n.InnerText.Replace("\t","");
				} else {
					// Unordered commands fill, in document order, the slots that no order attribute
					// claims. Any slot left unfilled stays null and adds nothing when concatenated.
					while( root.SelectSingleNode(string.Format("{0}[@order={1}]", allXp, idx+1)) != null ) idx++;
					// Example: with three commands where only the second has order="1", the first
					// skips the claimed slot 0 and takes slot 1, the second goes to slot 0, and
					// the third takes slot 2, giving second, first, third.
					cmds[idx++] = n.InnerText.Replace("\t","");
				}
			}

			// Commands are joined with no separator, so any line breaks come from the element text
			// itself.
			foreach( string s in cmds ) {
				defs += s;
			}
		}

		// Then the indices.
		xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/dbIndex",appID, tableName);
		// Unlike the command, info and column queries, dbIndex elements are not filtered by their
		// own apps attribute.
		nodes = root.SelectNodes(xp);
		if( nodes.Count > 0 ) {
			foreach( XmlNode n in nodes ) {
				defs += n.InnerText.Replace("\t","");
			}
		}

		// Then the info.
		xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/infoText[contains(@apps, '{0}')]",appID, tableName);
		nodes = root.SelectNodes(xp);
		if( nodes.Count > 0 ) {
			foreach( XmlNode n in nodes ) {
				defs += n.InnerText.Replace("\t","");
			}
		}

		// Then the columns.
		xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/dbColumns[contains(@apps, '{0}')]",appID, tableName);
		// Only the first matching dbColumns element is used.
		node = root.SelectSingleNode(xp);
		if( node != null ) {
			defs += node.InnerText.Replace("\t","");
		}
		// Sections appear in a fixed order: table, commands, indices, info text, columns.
		return defs;
	} // getAllDefs

	/// <summary>
	/// Returns only the first section that getAllDefs builds, with the same placeholder when no
	/// dbTable matches.
	/// </summary>
	public string getTableDef(string appID, string tableName) {
		string defs = "No table definition.\r\n";

		// Get the root, working doc.
		XmlElement root = mXmlDefDoc.DocumentElement;

		// First the table def.
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/dbTable",appID, tableName);
		XmlNode node = root.SelectSingleNode(xp);
		if( node != null ) {
			defs = node.InnerText.Replace("\t","");
		}
		return defs;
	} // getTableDef

	public string getTableDefComp(string appID, string tableName) {
		string defs = string.Empty;

		// Get the root, working doc.
		XmlElement root = mXmlDefDoc.DocumentElement;

		// First the table def.
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/dbTable",appID, tableName);
		XmlNode node = root.SelectSingleNode(xp);
		if( node != null ) {
			defs = node.InnerText.Replace("\t","");
		} else {
			// Instead of the placeholder, a missing definition raises ApplicationException naming
			// the table and the app.
			string msg = string.Format("No table definition found for {0} [{1}]", tableName, appID);
			throw new System.ApplicationException(msg);
		}
		return defs;
	} // getTableDefComp

	public string[] getTableNames(string appID, string dbCategory) {
		// Get the root, working doc.
		XmlElement root = mXmlDefDoc.DocumentElement;

		// Select the objects of the category.
		string xp = string.Format("dbObject[contains(@apps, '{0}') and contains(@dbCategory, '{1}')]", appID, dbCategory);
		// The category test is also a substring match, so one dbCategory attribute can list
		// several categories.
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;

		// The array length is the match count; objects with an empty name are skipped, leaving
		// null entries at the end, e.g. three matches with an empty middle name give [first,
		// third, null].
		string[] names = new string[count];

		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {
				XmlAttributeCollection attrs = node.Attributes;
				// GetNamedItem returns null when the name attribute is absent, and the next line
				// then throws NullReferenceException.
				XmlNode nnode = attrs.GetNamedItem("name");
				string name = nnode.InnerText;
				if( name.Length > 0 ) {
					names[idx++] = name;
				}
			}
		}
		return names;
	} // getTableNames

	public string[] getTableNamesComp(string appID, string dbCategory) {
		// Get the root, working doc.
		XmlElement root = mXmlDefDoc.DocumentElement;

		// Select the objects of the category.
		string xp = string.Format("dbObject[contains(@apps, '{0}') and contains(@dbCategory, '{1}')]", appID, dbCategory);
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;

		string[] names = new string[count];

		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {
				XmlAttributeCollection attrs = node.Attributes;
				XmlNode nnode = attrs.GetNamedItem("name");
				string name = nnode.InnerText;
				if( name.Length > 0 ) {
					names[idx++] = name;
				}
			}
		} else {
			// Only an empty match set throws; matches that all have empty names still return an
			// array of nulls.
			string msg = string.Format("No table names found for {0} [{1}]", appID, dbCategory);
			throw new System.Exception(msg);
		}
		return names;
	} // getTableNamesComp

	public string[] getIndexDefs(string appID, string tableName) {
		// The result keeps document order and is an empty array when no index matches.
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/dbIndex",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;
		string[] indexDefs = new string[count];
		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {
				indexDefs[idx++] = node.InnerText.Replace("\t","");
			}
		}
		return indexDefs;
	} // getIndexDefs

	/// <summary>
	/// Same query and result as getIndexDefs, including an empty array rather than an exception
	/// when nothing matches.
	/// </summary>
	public string[] getIndexDefsComp(string appID, string tableName) {
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/dbIndex",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;
		string[] indexDefs = new string[count];
		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {
				indexDefs[idx++] = node.InnerText.Replace("\t","");
			}
		}
		return indexDefs;
	} // getIndexDefsComp

	public string[] getViewDefs(string appID, string tableName) {
		// Only commands marked as views for this app are returned, in document order; any order
		// attribute is ignored here.
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/sqlCommand[contains(@apps,'{0}') and @command='view']",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;
		string[] viewDefs = new string[count];
		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {
				viewDefs[idx++] = node.InnerText.Replace("\t","");
			}
		}
		return viewDefs;
	} // getViewDefs

	public string[] getSqlCommands(string appID, string tableName) {
		// The command step has no apps filter, so the array holds the commands of every app for
		// the table.
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/sqlCommand",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;
		string[] cmds = new string[count];
		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {

				// This node may have an order attribute.
				XmlAttributeCollection attColl = node.Attributes;
				XmlNode attNode = attColl.GetNamedItem("order");
				if( attNode != null ) {
					string order = attNode.Value;
					// The value must lie between 1 and the command count; zero or a larger value
					// throws IndexOutOfRangeException, a non-number FormatException, and two
					// commands with the same order write the same slot, so the later one wins.
					int pos = int.Parse(order);
					cmds[pos-1] = node.InnerText.Replace("\t","");
				} else {
					// Unordered commands take the slots that no order attribute claims.
					while( root.SelectSingleNode(string.Format("{0}[@order={1}]", xp, idx+1)) != null ) idx++;
					cmds[idx++] = node.InnerText.Replace("\t","");
				}
			}
		}
		return cmds;
	} // getSqlCommands

	/// <summary>
	/// Same query and slot filling as getSqlCommands; an empty array comes back rather than an
	/// exception.
	/// </summary>
	public string[] getSqlCommandsComp(string appID, string tableName) {
		string xp = string.Format("dbObject[contains(@apps,'{0}') and @name='{1}']/sqlCommand",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;
		string[] cmds = new string[count];
		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {

				// This node may have an order attribute.
				XmlAttributeCollection attColl = node.Attributes;
				XmlNode attNode = attColl.GetNamedItem("order");
				if( attNode != null ) {
					string order = attNode.Value;
					int pos = int.Parse(order);
					cmds[pos-1] = node.InnerText.Replace("\t","");
				} else {
					// Unordered commands take the slots that no order attribute claims.
					while( root.SelectSingleNode(string.Format("{0}[@order={1}]", xp, idx+1)) != null ) idx++;
					cmds[idx++] = node.InnerText.Replace("\t","");
				}
			}
		}
		return cmds;
	} // getSqlCommandsComp

	public string[] getInfoText(string appID, string tableName) {
		// Both the table and each infoText element must list the app.
		string xp = string.Format("dbObject[contains(@apps, '{0}') and @name='{1}']/infoText[contains(@apps, '{0}')]",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;
		string[] infoText = new string[count];
		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {
					infoText[idx++] = node.InnerText.Replace("\t","");
			}
		}
		return infoText;
	} // getInfoText

	public string[] getInfoTextComp(string appID, string tableName) {
		string xp = string.Format("dbObject[contains(@apps, '{0}') and @name='{1}']/infoText[contains(@apps, '{0}')]",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes(xp);
		int count = nodes.Count;
		string[] infoText = new string[count];
		if( count > 0 ) {
			int idx = 0;
			foreach( XmlNode node in nodes ) {
				infoText[idx++] = node.InnerText.Replace("\t","");
			}
		} else {
			// Throws plain Exception, not ApplicationException as getTableDefComp does.
			string msg = string.Format("No info text found for {0} [{1}]", tableName, appID);
			throw new System.Exception(msg);
		}
		return infoText;
	} // getInfoTextComp

	public string getColumns(string appID, string tableName) {
		string defs = string.Empty;
		string xp = string.Format("dbObject[contains(@apps, '{0}') and @name='{1}']/dbColumns[contains(@apps, '{0}')]",appID, tableName);
		XmlElement root = mXmlDefDoc.DocumentElement;
		// Only the first matching dbColumns element is read; no match yields an empty string.
		XmlNode node = root.SelectSingleNode(xp);
		if( node != null ) {
			defs = node.InnerText.Replace("\t","");
		}
		return defs;
	} // getColumns

	/// <summary>
	/// Lists the names of all dbObject elements regardless of app, each name once, in first-seen
	/// order, compared case-sensitively; Contains scans the list each time.
	/// </summary>
	public ArrayList getNamesArray() {
		XmlElement root = mXmlDefDoc.DocumentElement;
		XmlNodeList nodes = root.SelectNodes("dbObject");
		ArrayList outArray = new ArrayList();
		foreach( XmlNode node in nodes ) {
			XmlAttributeCollection attColl = node.Attributes;
			XmlNode attNode = attColl.GetNamedItem("name");
			// A dbObject without a name attribute makes attNode null and this line throw
			// NullReferenceException.
			string name = attNode.Value;
			if( !outArray.Contains(name) ) {
				outArray.Add(name);
			}
		}
		return outArray;
	} // getNamesArray

	#endregion
} // DataDefComponent

} // namespace DataDefComponentDll
