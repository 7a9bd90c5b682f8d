/*
 * Posts stock exits and updates inventory counts in a stock database by building SQL text.
 * InsBSPME_STR first checks lot and serial availability for the rows of a separate check set. Only
 * if nothing fails does it create a pick document. For each row of oDs it then adds a document
 * line, lowers item, warehouse and tracking stock, and records a stock movement that points back
 * at both. InsINV_STR edits the lines of an existing inventory document found by its number,
 * keeping each item's master line equal to the totals of its tracked child lines. Both methods log
 * any exception and return "PB".
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Collections.Specialized;
using System.Globalization;

using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace GalleDor
{
	internal partial class EbpOpenLine2
	{
		/// <summary>
		/// Doubles each single quote so the value can sit inside a '...' SQL literal, so O'Neil
		/// becomes O''Neil. A null input gives null back, which concatenates as empty text.
		/// </summary>
		private static string SqlEscape(string value)
		{
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// Turns a quantity into invariant SQL number text. It trims, turns a decimal comma into a
		/// point, parses with the invariant culture and formats with "R" so the parsed double
		/// round-trips. Example: " 3,5" gives "3.5". Empty or non-numeric text makes double.Parse
		/// throw, and a null value throws on ToString; both callers catch this and return "PB".
		/// </summary>
		private static string SqlNumber(object value)
		{
			string text = value.ToString().Trim().Replace(',', '.');
			double number = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
			return number.ToString("R", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Checks every row of CheckBdd for stock, and writes nothing if any check fails, returning
		/// the accumulated French messages instead. Otherwise it creates one pick document with one
		/// line and one stock movement per row of oDs. Returns "OK", the error text, or "PB" after
		/// any exception has been logged. Its caller runs it in a transaction that is rolled back
		/// unless it returns "OK", so an exception midway leaves no row behind.
		/// </summary>
		public string InsBSPME_STR(DataSet oDs, string StorehouseId, DataSet CheckBdd, bool VersionSix, bool VersionSevenB)
		{
			bool bSystem = false;
			string errorString = "";

			try
			{
				// Check des stocks physiques
				foreach (DataRow oRow in CheckBdd.Tables[0].Rows)
				{
					string statement= "";

					string depWhere = "";
					string filterLevel = "";

					// A location is taken into account only when a warehouse is also given; filterLevel
					// is "Loc" only when both are filled.
					if (oRow["dep"].ToString().Trim() != "")
					{
						// Only the "Loc" level triggers a second query below. A row that gives a
						// warehouse but no location is therefore checked against the lot's stock
						// over all warehouses.
						filterLevel = "Dep";
						depWhere = " AND StorehouseId='" + SqlEscape(oRow["dep"].ToString().Trim()) + "'";

						if (oRow["loc"].ToString().Trim() != "")
						{
							filterLevel = "Loc";
							depWhere = depWhere + " AND LocationId='" + SqlEscape(oRow["loc"].ToString().Trim()) + "'";
						}
					}

					if (oRow["lot"].ToString().Trim() != "")
					{
						string sLotId = oRow["lot"].ToString().Trim();
						// The item's tracking mode decides which rule applies. If oScalar gives
						// null here, ToString throws and the method returns "PB".
						object TrackOb = oScalar("SELECT TrackingMode FROM Item WHERE Id='" + SqlEscape(oRow["code"].ToString().Trim()) + "'");
						string iTrackOb = TrackOb.ToString();

						// Mode "1" rows get serial-number messages and need only a nonzero total
						// stock for the number. The requested quantity is never compared for them.
						if (iTrackOb == "1")
						{
							statement = "SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oRow["code"].ToString().Trim()) + "' AND TrackingNumber='" + SqlEscape(oRow["lot"].ToString().Trim()) + "'";

							object oRealStock = oScalar(statement);
							if (oRealStock != null)
							{
								// The stock text is parsed with the current culture. A stock of
								// exactly zero means the serial number is not held.
								double dblsto = double.Parse(oRealStock.ToString());
								if (dblsto == 0)
								{
									errorString = errorString + "Le numéro de série '" + oRow["lot"].ToString().Trim() + "' de l'article '" + oRow["code"].ToString().Trim() + "' n'est pas en stock.\r\n";
								}
								else
								{
									// With a location, only the existence of a tracking row at
									// that warehouse and location is tested, not its amount.
									if (filterLevel == "Loc")
									{
										statement = "SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oRow["code"].ToString().Trim()) + "' AND TrackingNumber='" + SqlEscape(oRow["lot"].ToString().Trim()) + "'" + depWhere;
										oRealStock = oScalar(statement);
										if (oRealStock == null)
										{
											errorString = errorString + "Le numéro de série '" + oRow["lot"].ToString().Trim() + "' de l'article '" + oRow["code"].ToString().Trim() + "' n'est pas en stock dans l'emplacement '" + oRow["loc"].ToString().Trim() + "'.\r\n";
										}
									}
								}
							}
							else
							{
								errorString = errorString + "Le numéro de série '" + oRow["lot"].ToString().Trim() + "' de l'article '" + oRow["code"].ToString().Trim() + "' n'existe pas.\r\n";
							}

						}
						else if (iTrackOb == "2")
						{
							// Mode "2" rows get lot messages and must hold at least the requested
							// qte. The check is made at the location when one is given, and
							// otherwise over the lot's whole stock. Example: stock 5 and qte 6
							// fails with the "quantité suffisante" message, while stock 6 passes.
							statement = "SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oRow["code"].ToString().Trim()) + "' AND TrackingNumber='" + SqlEscape(oRow["lot"].ToString().Trim()) + "'";
							object oRealStock = oScalar(statement);
							if (oRealStock != null)
							{
								if (filterLevel == "Loc")
								{
									statement = "SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(oRow["code"].ToString().Trim()) + "' AND TrackingNumber='" + SqlEscape(oRow["lot"].ToString().Trim()) + "'" + depWhere;
									oRealStock = oScalar(statement);
									if (oRealStock != null)
									{
										double dblsto = double.Parse(oRealStock.ToString());
										if (dblsto < double.Parse(oRow["qte"].ToString()))
										{
											errorString = errorString + "Le numéro de lot '" + oRow["lot"].ToString().Trim() + "' de l'article '" + oRow["code"].ToString().Trim() + "' n'est pas en stock en quantité suffisante dans l'emplacement '" + oRow["loc"].ToString().Trim() + "'.\r\n";
										}
									}
									else
									{
										errorString = errorString + "Le numéro de lot '" + oRow["lot"].ToString().Trim() + "' de l'article '" + oRow["code"].ToString().Trim() + "' n'est pas en stock dans l'emplacement '" + oRow["loc"].ToString().Trim() + "'.\r\n";
									}

								}
								else
								{
									double dblsto = double.Parse(oRealStock.ToString());
									if (dblsto < double.Parse(oRow["qte"].ToString()))
									{
										errorString = errorString + "Le numéro de lot '" + oRow["lot"].ToString().Trim() + "' de l'article '" + oRow["code"].ToString().Trim() + "' n'est pas en stock en quantité suffisante.\r\n";
									}
								}

							}
							else
							{
								errorString = errorString + "Le numéro de lot '" + oRow["lot"].ToString().Trim() + "' de l'article '" + oRow["code"].ToString().Trim() + "' n'existe pas.\r\n";
							}
						}
					}
				}




				// Any message stops the method before its first write, so no document, counter or
				// stock is touched when a check fails. Messages from every failing row are
				// gathered first, so all problems are shown together.
				if (errorString != "")
				{
					errorString = errorString + "\r\nVous ne pouvez pas dévider cette sortie de stock.";
					return errorString;
				}



				string Id = "";
				// These starting values are replaced below before use; only DocumentType keeps its
				// value.
				string DocumentNumber = "'BS00000010'";
				string NumberPrefix = "BS";
				string NumberSuffix = "'10'";
				string DocumentOrder = "'118'";
				string DocumentType = "1";
				string strSQL = "";

				NumberPrefix = GetPrefixe("NumberingOptions.PickNumberingPrefix", "BS");
				// The stored counter's length pads the number, and both counters are advanced with
				// it.
				int suffixePadLength = 0; // Contient la longueur de la partie entière

				// VersionSevenB selects the counter key ending in "¤0". The same key gives both
				// the width here and the suffix below, so the two must stay paired.
				if (VersionSevenB)
				{
					suffixePadLength = GetSuffixePadLength("PickStockDocument¤NextId¤0", 8);
				}
				else
				{
					suffixePadLength = GetSuffixePadLength("PickStockDocument¤NextId", 8);
				}
				// Each counter is read before it is advanced, and the document uses the value
				// read.
				DocumentOrder = AutoIncrement("DocumentCounter");
				NextAutoIncrement("DocumentCounter", suffixePadLength);

				if (VersionSevenB)
				{
					NumberSuffix = AutoIncrement("PickStockDocument¤NextId¤0");
					NextAutoIncrement("PickStockDocument¤NextId¤0", suffixePadLength);
				}
				else
				{
					NumberSuffix = AutoIncrement("PickStockDocument¤NextId");
					NextAutoIncrement("PickStockDocument¤NextId", suffixePadLength);
				}
				// The prefix is followed by the counter value padded to the stored width. Example:
				// "BS" and "10" stored as "00000010" give "BS00000010".
				DocumentNumber = NumberPrefix + NumberSuffix.PadLeft(suffixePadLength, '0');

				// The copy constructor builds a new collection seeded with CommonFields, so the
				// Adds below leave the shared CommonFields unchanged. The same holds for the line
				// and movement collections.
				NameValueCollection DocFields = new NameValueCollection(CommonFields);
				DocFields.Add("Id", "NEWID()");
				DocFields.Add("DocumentNumber", DocumentNumber);
				DocFields.Add("NumberPrefix", NumberPrefix);
				DocFields.Add("NumberSuffix", NumberSuffix);
				DocFields.Add("DocumentDate", "CURRENT_TIMESTAMP");
				DocFields.Add("GlobalDocumentOrder", DocumentOrder);
				DocFields.Add("StorehouseId", StorehouseId);
				DocFields.Add("DocumentType", DocumentType);
				DocFields.Add("sysEditCounter", "1");
				if (VersionSevenB)
				{
					// VersionSevenB documents also carry an empty SerialId.
					DocFields.Add("SerialId", "");
				}
				strSQL = SqlIns("StockDocument", DocFields);
				bool success = false;
				if (!bSystem)
				{
					success = oNonQuery(strSQL);
				}
				else
				{
					success = true;
				}
				if (success)
				{
					if (!bSystem)
					{
						// The Id was given as NEWID(), so it is read back using the number just
						// built and document type '1'. The lines and movements below need it as
						// their DocumentId.
						object oDocumentId = oScalar("SELECT Id FROM StockDocument WHERE DocumentNumber='" + SqlEscape(DocumentNumber) + "' AND DocumentType='1'");
						Id = oDocumentId.ToString();
					}
					else
					{
						Id = "123456";
					}

					// LineOrder runs 100, 200, 300 in row order. The same value is used later to
					// find each inserted line again.
					int index = 100;
					foreach (DataRow xi in oDs.Tables[0].Rows)
					{
						string lot = "";
						string TrackOb = "0";
						string dep = "";
						string loc = "";
						// Dépôt éventuel
						if (xi["dep"].ToString().Trim() != "")
						{
							// A row's own warehouse overrides StorehouseId, and a location is kept
							// only together with its warehouse. A row without a warehouse falls
							// back to StorehouseId with no location.
							dep = xi["dep"].ToString().Trim();
							if (xi["loc"].ToString().Trim() != "")
							{
								loc = xi["loc"].ToString().Trim();
							}
						}
						else
						{
							dep = StorehouseId;
							loc = "";
						}

						// Lot éventuel
						if (xi["lot"].ToString().Trim() != "")
						{
							lot = xi["lot"].ToString().Trim();

							// The tracking mode is fetched again for each lot row. It later
							// decides whether the movement's TrackingStockValue is "0".
							object oTrackingMode = oScalar("SELECT TrackingMode FROM Item WHERE Id='" + SqlEscape(xi["code"].ToString().Trim()) + "'");
							TrackOb = oTrackingMode.ToString();

							if (bSystem)
							{
								Print("\r\n" + xi["code"].ToString().Trim() + "\t" + TrackOb + "\t" + lot);
							}
						}
						// Each line gets a movement Id from the "StockMovement¤Id" counter, which
						// is then advanced with width 0. The line stores this Id, and the movement
						// is inserted with it at the end of the row.
						string StockMovementId = AutoIncrement("StockMovement¤Id");
						if (!bSystem)
						{
							NextAutoIncrement("StockMovement¤Id", 0);
						}
						NameValueCollection DocLineFields = new NameValueCollection(CommonFields);
						DocLineFields.Add("Id", "NEWID()");
						DocLineFields.Add("DocumentId", Id);
						DocLineFields.Add("LineType", "2");
						DocLineFields.Add("LineOrder", Convert.ToString(index));
						DocLineFields.Add("StockMovementId", StockMovementId);
						if (lot != "")
						{
							DocLineFields.Add("TrackingNumber", lot);
						}
						DocLineFields.Add("PricesDecimalNumber", "2");
						DocLineFields.Add("StorehouseId", dep);
						if (loc != "")
						{
							DocLineFields.Add("Location_LocationId", loc);
							DocLineFields.Add("Location_MultiLocationMode", "1");
						}
						DocLineFields.Add("IsReferencedItem", "True");
						DocLineFields.Add("Quantity", xi["qte"].ToString());
						DocLineFields.Add("RealQuantity", xi["qte"].ToString());

						// ArticleStock columns are copied into the line by name, with ItemValue
						// forced to "0" and Pump left out. Only row 0 is read, so an item with no
						// row throws and the method returns "PB". Pump is still read below for the
						// costs.
						DataSet info = ArticleStock(xi["code"].ToString());
						for (int ind = 0; ind < info.Tables[0].Columns.Count; ind++)
						{
							if (info.Tables[0].Columns[ind].ColumnName == "ItemValue")
							{
								DocLineFields.Add(info.Tables[0].Columns[ind].ColumnName, "0");
							}
							else
							{
								if (info.Tables[0].Columns[ind].ColumnName != "Pump")
								{
									DocLineFields.Add(info.Tables[0].Columns[ind].ColumnName, info.Tables[0].Rows[0][ind].ToString());
								}
							}
						}

						// UnitValue is fixed at "0", so TotalValue is 0 for any quantity.
						string UnitValue = "0";

						double TotalValue = double.Parse(xi["qte"].ToString()) * double.Parse(UnitValue);
						DocLineFields.Add("TotalValue", TotalValue.ToString());

						DocLineFields.Add("JustificationQuantity1", "0");
						DocLineFields.Add("JustificationQuantity2", "0");
						DocLineFields.Add("JustificationQuantity3", "0");
						DocLineFields.Add("JustificationQuantity4", "0");
						DocLineFields.Add("JustificationQuantity5", "0");

						// Cost is the quantity times the current Pump; for example, qte 3 and Pump
						// 12.5 give 37.5.
						string CurrentPump = StringToNumber(info.Tables[0].Rows[0]["Pump"].ToString());
						double Cost = double.Parse(xi["qte"].ToString()) * double.Parse(CurrentPump);

						strSQL = SqlIns("StockDocumentLine", DocLineFields);
						if (!bSystem)
						{
							oNonQuery(strSQL);
						}
						string StockDocumentLineId = "";
						if (!bSystem)
						{
							// Looks the line up by item, document and its own line order, so the
							// same item on two rows gives each row its own line.
							object oStockDocumentLineId = oScalar("SELECT Id FROM StockDocumentLine WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND DocumentId='" + Id + "' AND LineOrder=" + index);
							StockDocumentLineId = oStockDocumentLineId.ToString();
						}
						else
						{
							StockDocumentLineId = "7890";
						}
						// The item's total RealStock is read, reduced in code and written back.
						// The comma swap keeps a current-culture decimal comma out of the SQL.
						// Example: 10 minus 3 writes '7'.
						object newstock = oScalar("SELECT RealStock FROM Item WHERE Id='" + SqlEscape(xi["code"].ToString()) + "'");
						double newdblstock = double.Parse(newstock.ToString());
						newdblstock -= double.Parse(xi["qte"].ToString());		// Mise à jour du stock article physique
						oNonQuery("UPDATE Item SET RealStock='" + newdblstock.ToString().Replace(',', '.') + "' WHERE Id='" + SqlEscape(xi["code"].ToString()) + "'");

						// Each stock value is recomputed from the stored Pump right after its
						// quantity changes.
						oNonQuery("UPDATE Item SET StockValue=Pump*RealStock WHERE Id='" + SqlEscape(xi["code"].ToString()) + "'");

						// The warehouse row in StockItem loses the quantity from both real and
						// virtual stock; the item's virtual total is lowered just below.
						oNonQuery("UPDATE StockItem SET RealStock=RealStock - " + SqlNumber(xi["qte"]) + ", VirtualStock=VirtualStock - " + SqlNumber(xi["qte"]) + " WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(dep) + "'");

						oNonQuery("UPDATE StockItem SET StockValue=Pump*RealStock WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(dep) + "'");


						oNonQuery("UPDATE Item SET VirtualStock=VirtualStock - " + SqlNumber(xi["qte"]) + " WHERE Id='" + SqlEscape(xi["code"].ToString()) + "'");
						// This read comes after the decrement, so it gives the stock left after
						// this exit. Example: 10 before, qte 3 and Pump 12.5 give RealStock 7 and
						// StockValue 87.5.
						object oRealStock = oScalar("SELECT RealStock FROM StockItem WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(dep) + "'");
						double RealStock = double.Parse(oRealStock.ToString());
						// Built from the per-warehouse RealStock above, the figure the movement
						// records.
						double StockValue = RealStock * double.Parse(CurrentPump);
						// Each movement takes its own DocumentCounter value, separate from the one
						// given to the document header, and the counter is advanced with width 0.
						DocumentOrder = AutoIncrement("DocumentCounter");
						NextAutoIncrement("DocumentCounter", 0);

						string TrackingRealStock = "0";
						// With a lot, only that lot's row in the warehouse is reduced, further
						// limited to the location when one is given. The row is then revalued at
						// its UnitValue and read back for the movement.
						if (lot != "")
						{
							string extraClause = "";
							if (loc != "")
							{
								extraClause = " AND LocationId='" + SqlEscape(loc) + "'";
							}
							oNonQuery("UPDATE TrackingStockItem SET RealStock=RealStock - " + SqlNumber(xi["qte"]) + " WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(lot) + "' AND StorehouseId='" + SqlEscape(dep) + "'" + extraClause);
							oNonQuery("UPDATE TrackingStockItem SET StockValue = RealStock*UnitValue WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(lot) + "' AND StorehouseId='" + SqlEscape(dep) + "'" + extraClause);

							object stock = oScalar("SELECT RealStock FROM TrackingStockItem WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND TrackingNumber='" + SqlEscape(lot) + "' AND StorehouseId='" + SqlEscape(dep) + "'" + extraClause);
							TrackingRealStock = stock.ToString();
						}
						else
						{
							// Without a lot but with a location, every TrackingStockItem row of
							// the item at that warehouse and location is reduced by the quantity.
							if (loc != "")
							{
								oNonQuery("UPDATE TrackingStockItem SET RealStock=RealStock - " + SqlNumber(xi["qte"]) + " WHERE ItemId='" + SqlEscape(xi["code"].ToString()) + "' AND StorehouseId='" + SqlEscape(dep) + "' AND LocationId='" + SqlEscape(loc) + "'");
							}
						}
						NameValueCollection MovementFields = new NameValueCollection(CommonFields);
						MovementFields.Add("Id", StockMovementId);
						MovementFields.Add("ItemId", xi["code"].ToString());
						MovementFields.Add("DocumentId", Id);
						MovementFields.Add("DocumentLineId", StockDocumentLineId);
						MovementFields.Add("StorehouseId", dep);
						// VersionSix adds LocationId, left empty when the row has no location.
						if (VersionSix)
						{
							if (loc != "")
							{
								MovementFields.Add("LocationId", loc);
							}
							else
							{
								MovementFields.Add("LocationId", "");
							}
						}
						// The date is today at midnight, written as dd/MM/yyyy text, unlike the
						// document's CURRENT_TIMESTAMP.
						MovementFields.Add("DocumentDate", DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
						MovementFields.Add("DocumentOrder", DocumentOrder);
						MovementFields.Add("DocumentNumber", DocumentNumber);
						MovementFields.Add("DocumentType", "0");
						MovementFields.Add("DocumentSubType", "1");
						// An exit is stored as a negative quantity by prefixing a minus, so qte
						// "3" becomes "-3".
						MovementFields.Add("Quantity", "-" + xi["qte"].ToString());
						MovementFields.Add("UnitCost", info.Tables[0].Rows[0]["Pump"].ToString());
						MovementFields.Add("Cost", Cost.ToString());
						MovementFields.Add("Pump", info.Tables[0].Rows[0]["Pump"].ToString());
						MovementFields.Add("RealStock", RealStock.ToString());
						MovementFields.Add("StockValue", StockValue.ToString());
						MovementFields.Add("MovementType", "0");
						// Tracking fields are added only for lot rows. Mode "1" items record a
						// TrackingStockValue of "0". Other items record tracking stock times Pump,
						// so 4 at 12.5 gives 50.
						if (lot != "")
						{
							double TrackingStockValue = double.Parse(TrackingRealStock) * double.Parse(info.Tables[0].Rows[0]["Pump"].ToString());
							MovementFields.Add("TrackingNumber", lot);
							MovementFields.Add("TrackingRealStock", TrackingRealStock);
							MovementFields.Add("TrackingPump", info.Tables[0].Rows[0]["Pump"].ToString());
							if (TrackOb == "1")
							{
								MovementFields.Add("TrackingStockValue", "0");
							}
							else
							{
								MovementFields.Add("TrackingStockValue", TrackingStockValue.ToString());
							}
						}
						strSQL = SqlIns("StockMovement", MovementFields);
						if (!bSystem)
						{
							oNonQuery(strSQL);
						}
						index += 100;

					}
				}
				else
				{
					// Reached when the document insert reports failure, before any line is
					// written.
					return "PB";
				}
				return "OK";
			}
			catch (Exception e)
			{
				Log("InsBS", e);
				return "PB";
			}
		}




		/// <summary>
		/// Applies counted quantities from oDs to the existing inventory document with the given
		/// number and DocumentType '3'. A missing document makes ToString throw, which gives "PB".
		/// Rows with a lot maintain child lines under the item's master line. Rows without a lot
		/// overwrite the item's lines directly.
		/// </summary>
		public string InsINV_STR(DataSet oDs, string DocumentNumber)
		{
			string Id;
			string strSQL;

			try
			{
				Id = "";
				strSQL = "";

				object oDocumentId = oScalar("SELECT Id FROM StockDocument WHERE DocumentNumber='" + SqlEscape(DocumentNumber) + "' AND DocumentType='3'");
				Id = oDocumentId.ToString();

				foreach (DataRow xi in oDs.Tables[0].Rows)
				{
					// The Replace does not change whether the text is empty, so this is a plain
					// non-empty test. The lot is not trimmed, so spaces alone count as a lot.
					if (xi["lot"].ToString().Replace("'", "''") != "")
					{
						object check = oScalar("SELECT Id FROM StockDocumentLine WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingNumber='" + xi["lot"].ToString().Replace("'", "''") + "'");
						// An existing line for this lot is updated in place. Nothing happens
						// unless the item also has a master line with TrackingMasterLine '1'.
						if (check != null)
						{
							object oMasterLineId = oScalar("SELECT Id FROM StockDocumentLine WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
							if (oMasterLineId != null)
							{
								string MasterLineId = oMasterLineId.ToString();
								strSQL = "UPDATE StockDocumentLine SET ";
								strSQL = strSQL + "Quantity='" + SqlNumber(xi["qte"]) + "', ";
								strSQL = strSQL + "RealQuantity='" + SqlNumber(xi["qte"]) + "', ";
								strSQL = strSQL + "NewTotalValue=NewPump*" + SqlNumber(xi["qte"]) + ", ";
								strSQL = strSQL + "AccountingNewTotalValue=NewPump*" + SqlNumber(xi["qte"]) + ", ";
								// Gap is the counted quantity minus CurrentStock, so counting 8
								// against 10 gives -2.
								strSQL = strSQL + "Gap=" + SqlNumber(xi["qte"]) + "-CurrentStock ";
								strSQL = strSQL + "WHERE ItemId='" + xi["code"].ToString().Replace("'", "''") + "' ";
								strSQL = strSQL + "AND DocumentId='" + Id + "' ";
								strSQL = strSQL + "AND TrackingNumber='" + xi["lot"].ToString().Replace("'", "''") + "'";
								if (oNonQuery(strSQL))
								{
									// After a child changes, the master line is rebuilt from its
									// children with TrackingMasterLine '0'. Quantity and
									// RealQuantity become their sum, and Gap is recomputed from
									// it. Both total values become the sum of the children's
									// NewTotalValue. Example: children of 2 and 3 give a master
									// Quantity of 5.
									object oSumQuantity = oScalar("SELECT SUM(Quantity) FROM StockDocumentLine WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='0'");
									oNonQuery("UPDATE StockDocumentLine SET Quantity=" + oSumQuantity.ToString().Replace(",", ".") + ", RealQuantity=" + oSumQuantity.ToString().Replace(",", ".") + " WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
									oNonQuery("UPDATE StockDocumentLine SET Gap=Quantity-CurrentStock WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
									object oSumNewTotalValue = oScalar("SELECT SUM(NewTotalValue) FROM StockDocumentLine WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='0'");
									oNonQuery("UPDATE StockDocumentLine SET NewTotalValue=" + oSumNewTotalValue.ToString().Replace(",", ".") + ", AccountingNewTotalValue=" + oSumNewTotalValue.ToString().Replace(",", ".") + "  WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
								}
							}
						}
						else
						{
							// A lot with no line yet becomes a new child line under the master, in
							// the document's warehouse. An item without a master line is skipped
							// without any message.
							object oMasterLineId = oScalar("SELECT Id FROM StockDocumentLine WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
							if (oMasterLineId != null)
							{
								string MasterLineId = oMasterLineId.ToString();
								object oStorehouseId = oScalar("SELECT StorehouseId FROM StockDocument WHERE Id='" + Id + "'");
								string StorehouseId = oStorehouseId.ToString();
								// The next LineOrder is 100 above the largest LineOrder of this
								// item in any document, because the query has no DocumentId
								// filter; for example, 300 gives 400.
								object oMaxLineOrder = oScalar("SELECT MAX(LineOrder) FROM StockDocumentLine WHERE ItemId='" + xi["code"].ToString().Replace("'", "''") + "'");
								int LineOrder = int.Parse(oMaxLineOrder.ToString());
								LineOrder += 100;
								NameValueCollection LineFields = new NameValueCollection(CommonFields);
								LineFields.Add("Id", "NEWID()");
								LineFields.Add("ParentLineId", MasterLineId);
								LineFields.Add("DocumentId", Id);
								LineFields.Add("LineType", "2");
								LineFields.Add("LineOrder", LineOrder.ToString());
								LineFields.Add("TrackingNumber", xi["lot"].ToString().Replace("'", "''"));
								LineFields.Add("PricesDecimalNumber", "2");
								LineFields.Add("StorehouseId", StorehouseId);
								LineFields.Add("IsReferencedItem", "True");
								LineFields.Add("Quantity", xi["qte"].ToString());
								LineFields.Add("RealQuantity", xi["qte"].ToString());
								DataSet ArticleStockDs = ArticleStock(xi["code"].ToString());
								for (int ind = 0; ind < ArticleStockDs.Tables[0].Columns.Count; ind++)
								{
									// Pump and ItemValue from ArticleStock are not copied. NewPump
									// is set to "0", and Gap equals the counted quantity.
									if (ArticleStockDs.Tables[0].Columns[ind].ColumnName != "Pump" && ArticleStockDs.Tables[0].Columns[ind].ColumnName != "ItemValue")
									{
										LineFields.Add(ArticleStockDs.Tables[0].Columns[ind].ColumnName, ArticleStockDs.Tables[0].Rows[0][ind].ToString());
									}
								}
								LineFields.Add("Gap", xi["qte"].ToString());
								LineFields.Add("JustificationQuantity1", "0");
								LineFields.Add("JustificationQuantity2", "0");
								LineFields.Add("JustificationQuantity3", "0");
								LineFields.Add("JustificationQuantity4", "0");
								LineFields.Add("JustificationQuantity5", "0");
								LineFields.Add("NewPump", "0");
								strSQL = SqlIns("StockDocumentLine", LineFields);
								if (oNonQuery(strSQL))
								{
									object oSumQuantity = oScalar("SELECT SUM(Quantity) FROM StockDocumentLine WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='0'");
									oNonQuery("UPDATE StockDocumentLine SET Quantity=" + oSumQuantity.ToString().Replace(",", ".") + ", RealQuantity=" + oSumQuantity.ToString().Replace(",", ".") + " WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
									oNonQuery("UPDATE StockDocumentLine SET Gap=Quantity-CurrentStock WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
									// Here the master's NewPump becomes the quantity-weighted mean
									// of the children's: children of 2 at 10 and 3 at 0 give (20 +
									// 0) / 5 = 4. Unlike the update branch, this branch does not
									// recompute the master's total values.
									object oAveragePump = oScalar("SELECT SUM(NewPump*Quantity)/SUM(Quantity) FROM StockDocumentLine WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='0'");
									oNonQuery("UPDATE StockDocumentLine SET NewPump=" + oAveragePump.ToString().Replace(",", ".") + " WHERE DocumentId='" + Id + "' AND ItemId='" + xi["code"].ToString().Replace("'", "''") + "' AND TrackingMasterLine='1'");
								}
							}
						}
					}
					else
					{
						// Without a lot, every line of the item in the document is set to the
						// counted quantity. Each line's NewTotalValue comes from its own NewPump
						// and its Gap from its own CurrentStock. The result of this update is not
						// checked.
						strSQL = "UPDATE StockDocumentLine SET ";
						strSQL = strSQL + "Quantity='" + SqlNumber(xi["qte"]) + "', ";
						strSQL = strSQL + "RealQuantity='" + SqlNumber(xi["qte"]) + "', ";
						strSQL = strSQL + "NewTotalValue=NewPump*" + SqlNumber(xi["qte"]) + ", ";
						strSQL = strSQL + "AccountingNewTotalValue=NewPump*" + SqlNumber(xi["qte"]) + ", ";
						strSQL = strSQL + "Gap=" + SqlNumber(xi["qte"]) + "-CurrentStock ";
						strSQL = strSQL + "WHERE ItemId='" + xi["code"].ToString().Replace("'", "''") + "' ";
						strSQL = strSQL + "AND DocumentId='" + Id + "'";
						oNonQuery(strSQL);
					}
				}
				return "OK";
			}
			catch (Exception e)
			{
				Log("InsINV", e);
				return "PB";
			}
		}
	}
}
