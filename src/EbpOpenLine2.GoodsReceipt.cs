/*
 * Builds a new purchase document of type 6 from a table of received items and an existing type-8
 * purchase document, then writes its header, lines, stock changes, tracking rows and links back to
 * the origin lines. Checks on the supplier, on the origin's delivery state and on serial numbers
 * already in stock come first, and each returns its message before this method writes anything.
 * Numbers are then drawn from counters and the header is inserted with fixed amounts. The lines
 * follow: a text line, copied kit lines and one priced line per file row, each of which updates
 * stock and the origin line's delivered quantity. The header totals are then rewritten from the
 * summed lines, GetTVARates is called, and the origin document gets its new delivery state. Each
 * inserted collection except the extension row starts as a copy of CommonFields, and the method
 * returns "OK", a check message, or "PB" when an exception is caught.
 */
namespace GalleDor{
	using System;
	using System.Data;
	using System.Xml.Xsl;
	using System.Xml.XPath;
	using System.Windows.Forms;
	using System.Net.Mail;
	using System.Collections.Specialized;
	using System.Security.Cryptography;
	using System.Security.Principal;
	using System.Resources;
	using System.ComponentModel;
	
	internal partial class EbpOpenLine2
	{
		/// <summary>
		/// oDs.Tables[0] must hold one row per received item, with columns code, qte and lot; qte
		/// is parsed as a number, and a blank lot means the row carries no tracking number. The
		/// flags only add or drop fields and choose counter keys. VersionSeven picks the ¤0
		/// numbering keys and adds InvoicingChargesVatId. VersionSevenB adds SerialId and drops the
		/// distribution percentages. VersionSix adds ReturnState and LocationId. Either VersionSix
		/// or VersionSixB adds RemainingQuantityToInvoice. VersionSixB also writes a
		/// PurchaseDocumentEx row, and EBPVersion adds DeliveryOrderPreparationState.
		/// </summary>
		public string InsBRFCF_STR(DataSet oDs,string SupplierId,string OriginDocumentNumber,bool EBPVersion,bool VersionSix,bool VersionSixB,bool VersionSeven,bool VersionSevenB)
		{
			bool Fake=false;
			
			try
			{
				// Controle du fournisseur
				string Err=CheckAdd(SupplierId,"Supplier");
				// A non-empty string from CheckAdd ends the method at once and becomes its result,
				// before any query on the origin document is made.
				if (Err!="")
				{
					if (Fake==false) 
					{
						return Err;
					}
					else
					{
						Log(Err);
					}
				}
				
				// Controle si le bon de commande existe déjà et s'il est pras reçu en totalité
				object oObjectDocumentState=oScalar("SELECT DeliveryState FROM PurchaseDocument WHERE DocumentNumber='"+SqlEscape(OriginDocumentNumber)+"' AND DocumentType='8'");
				// A null result means no PurchaseDocument row has this number with DocumentType 8.
				// Stopping here also matters because the Id lookup further down calls ToString on
				// the same query without a null check.
				if (oObjectDocumentState==null)
				{
					if (Fake==false) 
					{
						return "La commande d'origine '"+OriginDocumentNumber+"' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de réception.";
					}
					else
					{
						Log("Le commande d'origine '"+OriginDocumentNumber+"' n'existe pas,\r\nvous ne pouvez pas dévider ce bon de réception.");
					}
				}
				else
				{
					string oDocumentState=oObjectDocumentState.ToString();

					// Only state "2" blocks the receipt; "1" and any other value, such as an empty
					// DeliveryState, let the checks continue.
					switch (oDocumentState)
					{
						case "1":
							// Réceptionnée partiellement
							break;
						case "2":
							// Réceptionnée totalement
							if (Fake==false) 
							{
								return "Le commande d'origine '"+OriginDocumentNumber+"' est déjà réceptionnée totalement,\r\nvous ne pouvez pas dévider ce bon de réception.";
							}
							else
							{
								Log("Le commande d'origine '"+OriginDocumentNumber+"' est déjà réceptionnée totalement,\r\nvous ne pouvez pas dévider ce bon de réception.");
							}
							break;
						default:
							// Autre
							break;
					}
				}
				// Controle si on inclus la TVA Eco-Part dans le montant du document
				bool oEcoTaxWidthForUser=false;
				// Only the exact text "True" turns the option on; a missing option row or any
				// other value keeps it off. The same object is tested again near the end to choose
				// how ecotax enters the header totals, so both uses agree.
				object oIncludedEcoTaxOption=oScalar("SELECT OptionValue FROM EbpSysOptions WHERE OptionName = 'PurchaseDocumentOptions.IncludeEcoTaxToDueAmount'");
				if (oIncludedEcoTaxOption!=null)
				{
					if (oIncludedEcoTaxOption.ToString()=="True")
					{
						oEcoTaxWidthForUser=true;
					}
					else
					{
						oEcoTaxWidthForUser=false;
					}
				}
				else
				{
					oEcoTaxWidthForUser=false;
				}
				// Récuération de l'Id Bon de commande
				string OriginDocumentId= oScalar("SELECT Id FROM PurchaseDocument WHERE DocumentNumber='"+SqlEscape(OriginDocumentNumber)+"' AND DocumentType='8'").ToString();
				// Récupération des articles du  Bon de commande
				DataSet OriginPurchaseDocuments=oDataSet("SELECT ItemId, Quantity, DeliveredQuantity, RemainingQuantityToDeliver FROM PurchaseDocumentLine WHERE DocumentId='"+OriginDocumentId+"'");
				string oNewDeliveryState="";

				// Controle de la quantité restante de chaque article
				// Import des données
				DataSet bdd =new DataSet("Bdd");
				DataTable table =new DataTable("Lignes");
				bdd.Tables.Add(table);
				bdd.Tables["Lignes"].Columns.Add(new DataColumn("code"));
				bdd.Tables["Lignes"].Columns.Add(new DataColumn("qtecm"));
				bdd.Tables["Lignes"].Columns.Add(new DataColumn("qtepda"));
				bdd.Tables["Lignes"].Columns.Add(new DataColumn("full"));

				// OriginLineNumber counts every line of the origin document, whatever its
				// LineType, and CompleteOriginLineNumber counts the lines whose remaining quantity
				// the file fully covers.
				int OriginLineNumber=0;
				int CompleteOriginLineNumber=0;
			
				// For each origin line, the qte of every file row whose code matches the ItemId is
				// summed and compared with RemainingQuantityToDeliver. Example: a remaining 5 with
				// file rows of 2 and 3 sums to 5, so the line is marked OK; a single row of 2
				// leaves it PB. A qte that double.Parse rejects throws, and the method returns
				// "PB".
				foreach (DataRow oRow in OriginPurchaseDocuments.Tables[0].Rows)
				{
					double MaxOriginQuantity=double.Parse(oRow["RemainingQuantityToDeliver"].ToString());
					double ControlCMQuantity=0;
					OriginLineNumber=OriginLineNumber+1;
					// Controle de la quantité articles du fichier
					DataRow[] ControlCMRows=oDs.Tables[0].Select("code='"+SqlEscape(oRow["ItemId"].ToString())+"'");
					foreach (DataRow oControlRow in ControlCMRows)
					{
						ControlCMQuantity=ControlCMQuantity+double.Parse(oControlRow["qte"].ToString());				
					}
					string FullDelivery="PB";
					if (MaxOriginQuantity<=ControlCMQuantity)
					{
						FullDelivery="OK";
						CompleteOriginLineNumber=CompleteOriginLineNumber+1;
					}
					bdd.Tables["Lignes"].Rows.Add(new object[]{oRow["ItemId"].ToString(),MaxOriginQuantity.ToString(),ControlCMQuantity.ToString(),FullDelivery});
				}

				// The state is decided before anything is written and is applied to the origin
				// header only at the very end. If the origin has no lines, both counters stay 0
				// and the state becomes "2".
				if (OriginLineNumber==CompleteOriginLineNumber)
				{
					// Toutes les lignes de la commande sont en accord avec les quantités du fichier
					oNewDeliveryState="2";
				}
				else
				{
					// Certaines lignes de la commande sont en désaccord avec les quantités du fichier
					oNewDeliveryState="1";
				}
				
				// Runs for every file row with a lot, before any insert. For items whose
				// TrackingMode is "1", a number that already shows a RealStock of 1 or more in
				// TrackingStockItem rejects the whole file; items with any other mode are not
				// checked here. An unknown item code makes ToString on the null TrackingMode
				// throw, which ends in "PB".
				foreach(DataRow oRow in oDs.Tables[0].Rows)
				{
					if (oRow["lot"].ToString().Trim()!="")
					{
						object oManageLotItem=oScalar("SELECT TrackingMode FROM Item WHERE Id='"+SqlEscape(oRow["code"].ToString().Trim())+"'");
						string oLotHandling=oManageLotItem.ToString();
						if (oLotHandling=="1")
						{
							object oRealStockNUMEROSERIE=oScalar("SELECT RealStock FROM TrackingStockItem WHERE ItemId='"+SqlEscape(oRow["code"].ToString().Trim())+"' AND TrackingNumber='"+SqlEscape(oRow["lot"].ToString().Trim())+"'");
							if(oRealStockNUMEROSERIE!=null)
							{
								if(double.Parse(oRealStockNUMEROSERIE.ToString())>=1)
								{
									// Le numéro de série est déjà en stock, on ne peut pas mettre un BRF à 'Terminé'
									if (Fake==false) 
									{
										return "Le numéro de série '"+oRow["lot"].ToString().Trim()+"' de l'article '"+oRow["code"].ToString().Trim()+"' est déjà en stock,\r\nvous ne pouvez pas dévider ce bon de réception.";
									}
									else
									{
										Log("Le numéro de série '"+oRow["lot"].ToString().Trim()+"' de l'article '"+oRow["code"].ToString().Trim()+"' est déjà en stock,\r\nvous ne pouvez pas dévider ce bon de réception.");
									}

								}
							}
						}
					}

				}

				// Création du Document 

				string PurchaseDeliveryId="";
				// These defaults are mostly replaced below: the prefix by GetPrefixe, which
				// receives "BRF" as its fallback, and the suffix by the counter value.
				string DocumentPrefix="BRF";
				string DocumentSuffix="5";
				string DocumentOrder="";
				string DocumentNumber="";
				string StorehouseId="";
				
				// Détermination du magasin
				object oStorehouseId=oScalar("SELECT StorehouseId FROM PurchaseDocument WHERE Id='"+OriginDocumentId+"'");
				// Every line, stock update, stock movement and tracking row of the new document
				// uses the storehouse of the origin header.
				StorehouseId=oStorehouseId.ToString();

				// Recup du préfixe
				if (VersionSeven)
				{
					// With VersionSeven the numbering option and counter keys carry the ¤0 suffix.
					// The same flag is tested again for the pad length and for the counter, so all
					// three use matching keys.
					DocumentPrefix=GetPrefixe("NumberingOptions.TradeDocumentsSerial.PurchaseDeliveryOrderNumberingPrefix0","BRF");
				}
				else
				{
					DocumentPrefix=GetPrefixe("NumberingOptions.TradeDocuments.PurchaseDeliveryOrderNumberingPrefix","BRF");
				}
				// Determination de la longueur du suffixe
				int DocNumLength=0;
				if (VersionSeven)
				{
					// The pad length comes from the counter settings, with 8 as the default. It
					// pads the suffix and is also passed when advancing DocumentCounter and the
					// delivery counter.
					DocNumLength=GetSuffixePadLength("PurchaseDeliveryOrder¤NextId¤0",8);
				}
				else
				{
					DocNumLength=GetSuffixePadLength("PurchaseDeliveryOrder¤NextId",8);
				}
				// Determination du numéro Global de document
				DocumentOrder=AutoIncrement("DocumentCounter");
				// DocumentOrder is taken from AutoIncrement, and the same key is then passed to
				// NextAutoIncrement. The suffix counter, and later the stock movement and per-line
				// document counters, follow the same take-then-advance order.
				if (Fake==false) 
				{
					NextAutoIncrement("DocumentCounter",DocNumLength);
				}
				// Determination du suffixe
				if (VersionSeven)
				{
					DocumentSuffix=AutoIncrement("PurchaseDeliveryOrder¤NextId¤0");
				}
				else
				{
					DocumentSuffix=AutoIncrement("PurchaseDeliveryOrder¤NextId");
				}
				// The document number is the prefix followed by the suffix left-padded with zeros
				// to DocNumLength. Example: prefix "BRF", suffix "42" and length 8 give
				// "BRF00000042"; a suffix longer than the length is kept whole.
				if (VersionSeven)
				{
					NextAutoIncrement("PurchaseDeliveryOrder¤NextId¤0",DocNumLength);
				}
				else
				{
					NextAutoIncrement("PurchaseDeliveryOrder¤NextId",DocNumLength);
				}
				// Constructuion du numéro de document
				DocumentNumber=DocumentPrefix+DocumentSuffix.PadLeft(DocNumLength,'0');
				
				// Routine de création de l'entête du BRF
				NameValueCollection ServiceOrderHeader=new NameValueCollection(CommonFields);
				// The header Id is not known in C#. Once the row is inserted it is looked up again
				// by DocumentNumber and DocumentType 6, so the number built above must be unique
				// for that type.
				ServiceOrderHeader.Add("Id","NEWID()");
				ServiceOrderHeader.Add("DocumentNumber",DocumentNumber);
				ServiceOrderHeader.Add("NumberPrefix",DocumentPrefix);
				ServiceOrderHeader.Add("NumberSuffix",DocumentSuffix);
				// The date is today's date with the time set to midnight, written in
				// day/month/year order; the stock movements use the same format.
				ServiceOrderHeader.Add("DocumentDate",DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
				ServiceOrderHeader.Add("GlobalDocumentOrder",DocumentOrder);
				ServiceOrderHeader.Add("StorehouseId",StorehouseId);
				ServiceOrderHeader.Add("sysEditCounter","1");
				ServiceOrderHeader.Add("DispatchedByStorehouse","False");
				if (EBPVersion==true)
				{
					ServiceOrderHeader.Add("DeliveryOrderPreparationState","10");
				}
				if (VersionSix==true)
				{
					ServiceOrderHeader.Add("ReturnState","0");
				}
				// Récupération du Code Territorialité du Fournisseur
				string TerritorialityId="";
				string VatId="";
				string SupplierInvoicingAddressId="";
				string SupplierDeliverydAddressId="";
				object oTerritorialityIdFourn=oScalar("SELECT TerritorialityId FROM Supplier WHERE Id='"+SqlEscape(SupplierId)+"'");
				TerritorialityId=oTerritorialityIdFourn.ToString();
				
				// Detemination du code TVA selon la territorialité
				object oVatId=oScalar("SELECT Id FROM Vat WHERE TerritorialityId='"+TerritorialityId+"' AND TerritorialityDefaultRate='True'");
				// The supplier's territoriality selects its default VAT rate. If no Vat row for it
				// is flagged TerritorialityDefaultRate, ToString on the null result throws and the
				// method returns "PB".
				VatId=oVatId.ToString();

				// Detemination de l'id du contact principal de facturation
				object oSupplierInvoicingAddressId=oScalar("SELECT Id FROM Address WHERE AssociatedSupplierId='"+SqlEscape(SupplierId)+"' AND IsMainInvoicing='True'");
				// Main invoicing and delivery addresses are optional. When none is found, the Id
				// stays empty, and both the address Id and the copied address fields are left out
				// of the header.
				if (oSupplierInvoicingAddressId!=null && oSupplierInvoicingAddressId.ToString()!="")
				{
					SupplierInvoicingAddressId=oSupplierInvoicingAddressId.ToString();
				}

				// Detemination de l'id du contact principal de livraison
				object oSupplierDeliveryAddressId=oScalar("SELECT Id FROM Address WHERE AssociatedSupplierId='"+SqlEscape(SupplierId)+"' AND IsMainDelivery='True'");
				if (oSupplierDeliveryAddressId!=null && oSupplierDeliveryAddressId.ToString()!="")
				{
					SupplierDeliverydAddressId=oSupplierDeliveryAddressId.ToString();
				}

				// Mise à jour des données en-tête Code Territorialité et TVA du Fournisseur
				ServiceOrderHeader.Add("TerritorialityId",TerritorialityId);
				ServiceOrderHeader.Add("VatId",VatId);
				if (VersionSeven)
				{
					ServiceOrderHeader.Add("InvoicingChargesVatId",VatId);
				}
				
				if (oSupplierInvoicingAddressId!=null && oSupplierInvoicingAddressId.ToString()!="")
				{
					ServiceOrderHeader.Add("InvoicingAddressId",SupplierInvoicingAddressId);
				}
				if (oSupplierDeliveryAddressId!=null && oSupplierDeliveryAddressId.ToString()!="")
				{
					ServiceOrderHeader.Add("DeliveryAddressId",SupplierDeliverydAddressId);
				}

				// Récupération des infos du contact principal de facturation
				string[] AddressFields1={"AddressFields_Address1","AddressFields_Address2","AddressFields_Address3",
											"AddressFields_Address4","AddressFields_ZipCode","AddressFields_City","AddressFields_State","AddressFields_CountryIsoCode",
											"AddressFields_Description","AddressFields_Civility","AddressFields_ThirdName","AddressFields_Npai","AddressFields_WebSite",
											"AddressFields_Longitude","AddressFields_Latitude"};
				// Both lists hold the same 15 names in the same order and go to DsToFields
				// together: one names the Address columns, the other the header fields they fill.
				// The delivery lists below follow the same pattern.
				string[] InvoicingAddressFields1={"InvoicingAddress_Address1","InvoicingAddress_Address2","InvoicingAddress_Address3",
											"InvoicingAddress_Address4","InvoicingAddress_ZipCode","InvoicingAddress_City","InvoicingAddress_State","InvoicingAddress_CountryIsoCode",
													"InvoicingAddress_Description","InvoicingAddress_Civility","InvoicingAddress_ThirdName","InvoicingAddress_Npai","InvoicingAddress_WebSite",
													"InvoicingAddress_Longitude","InvoicingAddress_Latitude"};

				// Mise à jours des données du contact principal de facturation du fournisseur en en-tête de document
				if (oSupplierInvoicingAddressId!=null && oSupplierInvoicingAddressId.ToString()!="")
				{
					DsToFields("Address",SupplierInvoicingAddressId,AddressFields1,InvoicingAddressFields1,ref ServiceOrderHeader);
				}
				
				// Récupération des infos du contact principal de livraison
				string[] AddressFields2={"AddressFields_Address1","AddressFields_Address2","AddressFields_Address3",
											"AddressFields_Address4","AddressFields_ZipCode","AddressFields_City","AddressFields_State","AddressFields_CountryIsoCode",
											"AddressFields_Description","AddressFields_Civility","AddressFields_ThirdName","AddressFields_Npai","AddressFields_WebSite",
											"AddressFields_Longitude","AddressFields_Latitude"};
				string[] DeliveryAddressFields1={"DeliveryAddress_Address1","DeliveryAddress_Address2","DeliveryAddress_Address3",
											"DeliveryAddress_Address4","DeliveryAddress_ZipCode","DeliveryAddress_City","DeliveryAddress_State","DeliveryAddress_CountryIsoCode",
											 "DeliveryAddress_Description","DeliveryAddress_Civility","DeliveryAddress_ThirdName","DeliveryAddress_Npai","DeliveryAddress_WebSite",
											 "DeliveryAddress_Longitude","DeliveryAddress_Latitude"};
				
				// Mise à jours des données du contact principal de livraison du fournisseur en en-tête de document
				if (oSupplierDeliveryAddressId!=null && oSupplierDeliveryAddressId.ToString()!="")
				{
					DsToFields("Address",SupplierDeliverydAddressId,AddressFields2,DeliveryAddressFields1,ref ServiceOrderHeader);
				}
				ServiceOrderHeader.Add("UseInvoicingAddressAsDeliveryAddress","False");
				ServiceOrderHeader.Add("UseInvoicingContactAsDeliveryContact","False");
				ServiceOrderHeader.Add("CommitmentsBalanceDue","0");
				ServiceOrderHeader.Add("AmountVatExcluded","0");
				ServiceOrderHeader.Add("CostPrice","0");
				ServiceOrderHeader.Add("DiscountRate","0");
				ServiceOrderHeader.Add("DiscountAmount","0");
				ServiceOrderHeader.Add("AmountVatExcludedWithDiscount","0");
				ServiceOrderHeader.Add("ShippingAmountVatExcluded","0");
				ServiceOrderHeader.Add("ShippingVatId",VatId);
				// These amounts are fixed, comma-decimal values in the insert. Each of them, along
				// with AmountVatExcluded, CostPrice and DiscountAmount, is replaced by the update
				// built from the line totals once all lines are written, so changes to the totals
				// belong in that later update.
				ServiceOrderHeader.Add("AmountVatExcludedWithDiscountAndShipping","3,50000000");
				ServiceOrderHeader.Add("AmountVatExcludedWithDiscountAndShippingWithoutEcotax","3,50000000");
				ServiceOrderHeader.Add("VatAmountWithoutEcotax","0,69000000");
				ServiceOrderHeader.Add("VatAmount","0,69000000");
				ServiceOrderHeader.Add("AmountVatIncluded","4,19000000");
				ServiceOrderHeader.Add("PreviousDepositAmount","0");
				ServiceOrderHeader.Add("DepositAmount","0");
				ServiceOrderHeader.Add("DepositCurrencyAmount","0");
				ServiceOrderHeader.Add("PreviousDepositCurrencyAmount","0");
				ServiceOrderHeader.Add("TotalDueAmount","4,19000000");
				// Records on the header whether the due amount includes ecotax. The totals update
				// near the end adds the ecotax amounts only when the same option is "True".
				if (oEcoTaxWidthForUser==true)
				{
					ServiceOrderHeader.Add("IsEcotaxAmountIncludedToDueAmount","True");
				}
				else
				{
					ServiceOrderHeader.Add("IsEcotaxAmountIncludedToDueAmount","False");
				}
				ServiceOrderHeader.Add("EcotaxAmountVatExcluded","0");
				ServiceOrderHeader.Add("EcotaxVatAmount","0");
				ServiceOrderHeader.Add("EcotaxAmountVatIncluded","0");

				// Récuparation des infos de TVA
				string[] VatFields1={"Id","Rate"};
				// DsToFields fills DetailVatAmount0_DetailVatId and DetailVatAmount0_DetailVatRate
				// from the Vat row chosen above. That rate is read later for each line's ecotax
				// split and for the document VAT totals, so this call must stay before the line
				// loop.
				string[] DetailVatAmountVatFields1={"DetailVatAmount0_DetailVatId","DetailVatAmount0_DetailVatRate"};

				// Mise à jour des données en-tête de TVA
				DsToFields("Vat",VatId,VatFields1,DetailVatAmountVatFields1,ref ServiceOrderHeader);

				ServiceOrderHeader.Add("DetailVatAmount0_DetailAmountVatExcluded","3,50000000");
				ServiceOrderHeader.Add("DetailVatAmount0_DetailVatAmount","0,69000000");
				ServiceOrderHeader.Add("DetailVatAmount0_DetailAmountVatIncluded","4,19000000");
				ServiceOrderHeader.Add("DetailVatAmount0_DetailDepositVatAmount","0");
				ServiceOrderHeader.Add("DetailVatAmount0_DetailVatAmountWithoutDepositAmount","0,69000000");
				ServiceOrderHeader.Add("DetailVatAmount0_EcotaxAmountVatExcluded","0");
				ServiceOrderHeader.Add("DetailVatAmount0_EcotaxAmountVatIncluded","0");
				ServiceOrderHeader.Add("DetailVatAmount0_EcotaxVatAmount","0");
				ServiceOrderHeader.Add("DetailVatAmount0_VatAmountOnDebit","0,69000000");
				ServiceOrderHeader.Add("DetailVatAmount0_VatAmountOnCollection","0");
				ServiceOrderHeader.Add("DetailVatAmount0_VatAmountOnCollectionWithoutDeposit","0");
				ServiceOrderHeader.Add("DetailVatAmount0_VatAmountOnDebitWithoutDeposit","0,69000000");
				ServiceOrderHeader.Add("DetailVatAmount0_TaxAmount","0");
				ServiceOrderHeader.Add("DetailVatAmount0_TaxVatAmount","0");
				ServiceOrderHeader.Add("VatMode","1");
				ServiceOrderHeader.Add("TotalVolume","0");
				ServiceOrderHeader.Add("TotalWeight","0");
				ServiceOrderHeader.Add("NumberOfPackage","0");
				ServiceOrderHeader.Add("IsCustomNumberOfPackage","False");
				ServiceOrderHeader.Add("OtherTaxAmount","0");
				ServiceOrderHeader.Add("FinancialDiscountType","1");
				ServiceOrderHeader.Add("FinancialDiscountRate","0");
				ServiceOrderHeader.Add("FinancialDiscountAmount","0");
				ServiceOrderHeader.Add("AmountWithFinancialDiscount","3,50000000");

				// Eventuellement, mise à jour associer le document à un état
				object oReportId=oScalar("SELECT TOP 1 ReportId FROM EbpSysDefaultReport WHERE ReportCategoryId='"+BRFReportCategoryId+"'");
				// The first default report of the category held in BRFReportCategoryId is
				// attached. Without such a row, ToString on null throws and the method returns
				// "PB".
				string ReportId=oReportId.ToString();
				ServiceOrderHeader.Add("ReportId",ReportId);

				ServiceOrderHeader.Add("NumberOfCopies","1");
				ServiceOrderHeader.Add("ShippingAmountInclusionType","1");

				// Set status d'édition et de récéption
				ServiceOrderHeader.Add("DocumentType","6");
				ServiceOrderHeader.Add("OriginDocumentType","8");
				
				// Récupérartion des infos pour le document à partir de la fiche Fournisseur
				string[] SupplierFields1={"Id","Name","Civility","IntracommunityVATNumber"};
				string[] SupplierFields2={"SupplierId","SupplierName","SupplierCivility","SupplierIntracommunityVatNumber"};

				// Mise à jour des données génériques supplémentaire sur la base des informations du fournisseur
				DsToFields("Supplier",SupplierId,SupplierFields1,SupplierFields2,ref ServiceOrderHeader);

				// SupplierDiscountRate is parsed from the header's DiscountRate entry, added as
				// "0" above, and written back. It is then applied as a percentage to every line's
				// net price and amount.
				double SupplierDiscountRate=double.Parse(ServiceOrderHeader["DiscountRate"]);
				ServiceOrderHeader["DiscountRate"]=SupplierDiscountRate.ToString();
				if (VersionSevenB==true)
				{
					// Serial.Id
					ServiceOrderHeader.Add("SerialId","");
				}
				// Construction de la reqête d'insertion
				string SvcSqlIns=SqlIns("PurchaseDocument",ServiceOrderHeader);
				if (Fake==false) 
				{
					oNonQuery(SvcSqlIns);
				}
				else
				{
					ShowNVC(ServiceOrderHeader);
					Print(SvcSqlIns);
				}
				// Récupartion de l'Id du document ainsi inséré en base
				object oPurchaseDeliveryId=oScalar("SELECT Id FROM PurchaseDocument WHERE DocumentNumber='"+DocumentNumber+"' AND DocumentType='6'");
				// From here on PurchaseDeliveryId, the Id read back for the new header, links
				// every inserted line, stock movement and association, as well as the final header
				// update.
				if (Fake==false) 
				{
					PurchaseDeliveryId=oPurchaseDeliveryId.ToString();
				}
				else
				{
					PurchaseDeliveryId="123";
				}
				// Initiailisation des compteurs de documents
				double LineTotalVatExcluded=0;
				double LineTotalCostPrice=0;
				double LineTotalAmountVatExcludedWithDiscount=0;
				double LineTotalAmountVatExcludedWithDiscountAndShipping=0;
				double LineTotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax=0;
				double LineTotalVatAmountWithoutEcotax=0;
				double LineTotalVatAmount=0;
				double LineTotalAmountVatIncluded=0;
				double LineTotalDueAmount=0;
				double LineTotalDetailAmountVatExcluded=0;
				double LineTotalDetailVatAmount=0;
				double LineTotalDetailAmountVatIncluded=0;
				double LineTotalDetailVatAmountWithoutDeposit=0;
				double LineTotalVatAmountOnDebit=0;
				double LineTotalVatAmountOnDebitWithoutDeposit=0;
				double LineTotalEcotaxAmountVatIncluded=0;
				double LineTotalEcotaxAmountVatExcluded=0;
				double LineTotalEcotaxVatAmount=0;
				// Line orders start at 100 and grow by 100 per inserted line. The text line takes
				// 100, and kit and item lines follow with 200, 300 and so on, which keeps each
				// LineOrder unique within the new document.
				int LineOrder=100;
				int DispatchOrder=100;

				// The text line quotes the creation date of the origin document as day/month/year.
				// A missing sysCreatedDate makes the conversion throw, and the method returns
				// "PB".
				string CurrentDate=Convert.ToDateTime((oScalar("SELECT sysCreatedDate FROM PurchaseDocument WHERE id='"+OriginDocumentId+"'")).ToString()).ToString("dd/MM/yyyy");

				// Routine d'insertion du texte dans les lignes d'articles
				NameValueCollection DocLineHeader1=new NameValueCollection(CommonFields);
				DocLineHeader1.Add("Id","NEWID()");
				DocLineHeader1.Add("DocumentId",PurchaseDeliveryId);
				// This line carries only descriptive fields. Description holds an RTF version and
				// DescriptionClear the plain text of the same sentence, both with the origin
				// number and date.
				DocLineHeader1.Add("LineType","9");
				DocLineHeader1.Add("LineOrder",LineOrder.ToString());
				DocLineHeader1.Add("VatMode","NULL");
				DocLineHeader1.Add("Description","{\\rtf1\\ansi\\ansicpg1252\\deff0\\deflang1036{\\fonttbl{\\f0\\fnil\\fcharset0 Microsoft Sans Serif;}}\r\n\\viewkind4\\uc1\\pard\\f0\\fs17 G\\'e9n\\'e9r\\'e9 par VELRENIA : Commande N\\'b0 "+OriginDocumentNumber+" du "+CurrentDate+".\\par\r\n\\par\r\n}");
				DocLineHeader1.Add("DescriptionClear","Généré par VELRENIA : Commande N° "+OriginDocumentNumber+" du "+CurrentDate);
				LineOrder=LineOrder+100;

				SvcSqlIns=SqlIns("PurchaseDocumentLine",DocLineHeader1);
				if (Fake==false) 
				{
					oNonQuery(SvcSqlIns);
				}
				else
				{
					ShowNVC(DocLineHeader1);
				}

				// Routine d'insertion des articles & Kits
				DataSet oServiceOrderLinesAndKits=oDataSet("SELECT * FROM PurchaseDocumentLine WHERE DocumentId='"+OriginDocumentId+"'");
				
				// Columns listed here are skipped when origin lines are copied: the new line sets
				// Id, DocumentId, LineType, LineOrder and VatMode itself, and the audit columns
				// are not carried over. Without the filter, NameValueCollection.Add on an existing
				// key would append a second value to it.
				NameValueCollection Filter1=new NameValueCollection();
				Filter1.Add("sysCreatedDate","NO");
				Filter1.Add("sysCreatedUser","NO");
				Filter1.Add("sysModifiedDate","NO");
				Filter1.Add("sysModifiedUser","NO");
				Filter1.Add("Id","NO");
				Filter1.Add("DocumentId","NO");
				Filter1.Add("LineType","NO");
				Filter1.Add("LineOrder","NO");
				Filter1.Add("VatMode","NO");

				// Holds the Ids of origin lines already copied, marked "Done". Both copy loops
				// share it, so each kit line is inserted into the new document at most once.
				NameValueCollection DedupComponentsFilter=new NameValueCollection();
				foreach (DataRow Line in oServiceOrderLinesAndKits.Tables[0].Rows)
				{
					if (Line["LineType"].ToString()!="4" || (DedupComponentsFilter[Line["Id"].ToString()]!=null && DedupComponentsFilter[Line["Id"].ToString()]!=""))
					{
						break;
					}
					NameValueCollection DocLineHeader=new NameValueCollection(CommonFields);
					DocLineHeader.Add("Id","NEWID()");
					DocLineHeader.Add("DocumentId",PurchaseDeliveryId);
					DocLineHeader.Add("LineType",Line["LineType"].ToString());
					DocLineHeader.Add("LineOrder",LineOrder.ToString());
					DocLineHeader.Add("VatMode","NULL");
					DedupComponentsFilter[Line["Id"].ToString()]="Done";

					// Rountine d'insertion des données en fonction  de la ligne d'article  composant 
					for (int col=0;col<oServiceOrderLinesAndKits.Tables[0].Columns.Count;col++)
					{
						// Only columns outside Filter1 with a non-blank trimmed value are copied.
						// NULL columns read as empty text and are therefore left out of the
						// insert.
						if (Filter1[oServiceOrderLinesAndKits.Tables[0].Columns[col].ColumnName]==null || Filter1[oServiceOrderLinesAndKits.Tables[0].Columns[col].ColumnName]=="")
						{
							if (Line[col].ToString().Trim()!="")
							{
								DocLineHeader.Add(oServiceOrderLinesAndKits.Tables[0].Columns[col].ColumnName,Line[col].ToString().Trim());
							}
						}
					}
				
					LineOrder=LineOrder+100;

					SvcSqlIns=SqlIns("PurchaseDocumentLine",DocLineHeader);
					if (Fake==false) 
					{
						oNonQuery(SvcSqlIns);
					}
					else
					{
						ShowNVC(DocLineHeader);
					}
				}

				// Routine de création du document
				foreach (DataRow oRow in oDs.Tables[0].Rows)
				{
					// The quantity text from StringToNumber is reused for the line, stock updates,
					// movements and associations. The SQL updates below replace its commas with
					// dots.
					string CommandeQuantity=StringToNumber(oRow["qte"].ToString());
					string CommandeLoT=oRow["lot"].ToString();
					string LotHandling="0";
					// Controle si on gères les lots/Numeros de série pour l'article
					if (CommandeLoT!="")
					{
						object oManageLotItem=oScalar("SELECT TrackingMode FROM Item WHERE Id='"+SqlEscape(oRow["code"].ToString().Trim())+"'");
						LotHandling=oManageLotItem.ToString();

						if (Fake==true) 
						{
							Print("\r\n"+oRow["code"].ToString().Trim()+"\t"+LotHandling+"\t"+CommandeLoT);
						}
						// Items with TrackingMode "1" are received one unit per file row whatever
						// qte says: a row with qte 3 and a serial number still adds 1.
						if (LotHandling=="1")
						{
							CommandeQuantity="1";
						}
					}
					
					NameValueCollection DocLineHeader=new NameValueCollection(CommonFields);
					DocLineHeader.Add("Id","NEWID()");
					DocLineHeader.Add("DocumentId",PurchaseDeliveryId);
					DocLineHeader.Add("LineType","2");
					DocLineHeader.Add("LineOrder",LineOrder.ToString());
					DocLineHeader.Add("SalePurchaseConversionRate","1");

					// Récupération des champs en prenant la valeur par défaut de la fiche article
					string[] ItemFields1={"DesCom","DesComClear","Id","UnitId","ManageStock",
											 "PurchasePrice","ChargeRate","ChargeAmount","CostPrice","CostPrice",
											 "CostPrice","CostPrice","CostPrice","CostPrice","CostPrice","CostPrice","CostPrice",
											 "EcotaxId","VatId","VatAmount","CostPrice"};

					// Récupération des champs en prenant la valeur proposé par la ficher Fournieur/Article
					string[] ItemFields2={"Description","DescriptionClear","ItemId","UnitId","ManageStock",
											 "PurchasePrice","ChargeRate","ChargeAmount","CostPrice","NetPriceVatExcluded",
											 "NetPriceVatIncluded","NetPriceVatExcludedWithDiscount","NetPriceVatIncludedWithDiscount",
											 "NetAmountVatExcluded","NetAmountVatExcludedWithDiscount","NetAmountVatIncluded",
											 "NetAmountVatIncludedWithDiscount","EcotaxId","VatId","VatAmount","PriceVatExcluded"};
					
					// Mise à jour des données par défaut
					DsToFields("Item",oRow["code"].ToString(),ItemFields1,ItemFields2,ref DocLineHeader);
					
					// Mise à jour des prix pour le client sur la base de la fiche Fournisseur/Article ou du Tarif Fournisseur/Article
					string[] ItemFields3={"PurchasePrice","ChargeRate","ChargeAmount","CostPrice","NetPriceVatExcluded",
											 "NetPriceVatIncluded","NetPriceVatExcludedWithDiscount","NetPriceVatIncludedWithDiscount",
											 "NetAmountVatExcluded","NetAmountVatExcludedWithDiscount","NetAmountVatIncluded",
											 "NetAmountVatIncludedWithDiscount","EcotaxId","VatId","VatAmount","PriceVatExcluded"};
					// The Item record fills the fields first, with its CostPrice copied into every
					// net price and amount field. These two calls then take the same-named price,
					// tax and description fields from the origin document's line for this item.
					GetCustomDesc("PurchaseDocumentLine","ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND DocumentId='"+OriginDocumentId+"'",ItemFields3,ItemFields3,ref DocLineHeader);
					GetCustomDesc("PurchaseDocumentLine","ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND DocumentId='"+OriginDocumentId+"'",new string[]{"Description","DescriptionClear"},new string[]{"Description","DescriptionClear"},ref DocLineHeader);
					
					// Charge un n° de mouvement de stock pour le futur mouvement lié au document si besoin
					string CurrentStockMovementId=AutoIncrement("StockMovement¤Id");
					// A stock movement Id is taken for every item line, but the counter only
					// advances when ManageStock is "True", so a line without stock management
					// leaves the number for the next line.
					if ((Fake==false) && DocLineHeader["ManageStock"].ToString()=="True")
					{
						NextAutoIncrement("StockMovement¤Id",0);
					}
					
					//  Calcul des montants HT et TTC de l'article
					double UnitageBuyPriceW10DiscWTaxWoEco=CalculateNoRound(DocLineHeader["PriceVatExcluded"],"1")+VatCalculateNoRound(CalculateNoRound(DocLineHeader["PriceVatExcluded"],"1").ToString(),GetItemTvaRate(oRow["code"].ToString()));
					DocLineHeader["PriceVatIncluded"]=UnitageBuyPriceW10DiscWTaxWoEco.ToString();
					double TotalAmountVatExcluded=CalculateNoRound(DocLineHeader["NetPriceVatExcluded"],CommandeQuantity);	
					CalculateNoRound(DocLineHeader["CostPrice"],CommandeQuantity);				
					// The supplier discount is a percentage taken off the line total. Example: a
					// total of 100 with SupplierDiscountRate 10 gives 100 - 100*10/100 = 90.
					double TotalAmountVatExcludedWithDiscount=TotalAmountVatExcluded-TotalAmountVatExcluded*SupplierDiscountRate/100;
					double TotalAmountVatExcludedWithDiscountAndShipping=CalculateNoRound(TotalAmountVatExcludedWithDiscount.ToString(),"1");
					double TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax=CalculateNoRound(TotalAmountVatExcludedWithDiscount.ToString(),"1");
					double TotalVatAmountWithoutEcotax=VatCalculateNoRound(TotalAmountVatExcludedWithDiscountAndShipping.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double TotalVatAmountWithoutEcotax2=VatCalculateNoRound(TotalAmountVatExcludedWithDiscountAndShipping.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double TotalAmountVatIncluded=TotalAmountVatExcludedWithDiscountAndShipping+TotalVatAmountWithoutEcotax2;
					double TotalDueAmount=TotalAmountVatIncluded;
					double DetailAmountVatExcluded=TotalAmountVatExcludedWithDiscountAndShipping;
					double DetailVatAmount=TotalVatAmountWithoutEcotax2;
					double DetailAmountVatIncluded=TotalAmountVatIncluded;
					double DetailVatAmountWithoutDeposit=TotalVatAmountWithoutEcotax2;
					double VatAmountOnDebit=TotalVatAmountWithoutEcotax2;
					double VatAmountOnDebitWithoutDeposit=TotalVatAmountWithoutEcotax2;
					double NetAmountVatIncluded=TotalAmountVatExcluded+VatCalculateNoRound(TotalAmountVatExcluded.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double NetAmountVatIncludedWithDiscount=TotalAmountVatExcludedWithDiscount+VatCalculateNoRound(TotalAmountVatExcludedWithDiscount.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double UnitNetPriceVatExcluded=CalculateNoRound(DocLineHeader["NetPriceVatExcluded"],"1");
					// This is the unit net price after the same percentage discount. LineVatAmount
					// is the VAT on that discounted unit price times the quantity. The
					// WithDiscount2 and WithDiscount3 amounts are the discounted line total
					// without and with VAT.
					double NetPriceVatExcluded=UnitNetPriceVatExcluded-UnitNetPriceVatExcluded*SupplierDiscountRate/100;
					double NetPriceVatExcludedWithDiscountVatIncluded=NetPriceVatExcluded+VatCalculateNoRound(NetPriceVatExcluded.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double NetPriceVatIncluded=UnitNetPriceVatExcluded+VatCalculateNoRound(UnitNetPriceVatExcluded.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double LineVatAmount=CalculateNoRound(NetPriceVatExcluded.ToString(),CommandeQuantity);
					LineVatAmount=VatCalculateNoRound(LineVatAmount.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double NetAmountVatExcludedWithDiscount2=CalculateNoRound(NetPriceVatExcluded.ToString(),CommandeQuantity);
					double NetAmountVatExcludedWithDiscount3=NetAmountVatExcludedWithDiscount2+VatCalculateNoRound(NetAmountVatExcludedWithDiscount2.ToString(),GetItemTvaRate(oRow["code"].ToString()));
					double GetDocMarginAmount=NetPriceVatExcluded-CalculateNoRound(DocLineHeader["CostPrice"],"1");
					double MarginRate=0;
		
					// The division happens only when CostPrice parses to more than zero, so a zero
					// or negative cost leaves MarginRate at 0 rather than an infinite or NaN rate.
					if (double.Parse(DocLineHeader["CostPrice"])>0)
					{
						MarginRate=GetDocMarginAmount/CalculateNoRound(DocLineHeader["CostPrice"],"1");
					}
					double FinancialDiscount=CalculateNoRound("0",CommandeQuantity);
					// Arondis des montants à 2 chiffres après la virgule
					NetAmountVatExcludedWithDiscount2=Math.Round(NetAmountVatExcludedWithDiscount2,2);
					NetAmountVatExcludedWithDiscount3=Math.Round(NetAmountVatExcludedWithDiscount3,2);
					FinancialDiscount=Math.Round(FinancialDiscount,2);
					// The indexer replaces every value that the item and origin copies stored
					// under these keys. Only the discounted amounts and prices are rounded to two
					// decimals; NetAmountVatExcluded and NetAmountVatIncluded keep full precision.
					DocLineHeader["TotalDiscountRate"]=SupplierDiscountRate.ToString();
					DocLineHeader["NetAmountVatExcluded"]=TotalAmountVatExcluded.ToString();
					DocLineHeader["NetAmountVatExcludedWithDiscount"]=Math.Round(TotalAmountVatExcludedWithDiscount,2).ToString();
					DocLineHeader["NetAmountVatIncluded"]=NetAmountVatIncluded.ToString();
					DocLineHeader["NetAmountVatIncludedWithDiscount"]=Math.Round(NetAmountVatIncludedWithDiscount,2).ToString();
					DocLineHeader["NetPriceVatIncludedWithDiscount"]=Math.Round(NetPriceVatExcludedWithDiscountVatIncluded,2).ToString();
					DocLineHeader["VatAmount"]=LineVatAmount.ToString();
					DocLineHeader["NetPriceVatExcludedWithDiscount"]=Math.Round(NetPriceVatExcluded,2).ToString();
					DocLineHeader.Add("IsReferencedItem","True");
					// Quantity and RealQuantity both carry the received quantity, which is also
					// the amount added to stock below.
					DocLineHeader.Add("Quantity",CommandeQuantity);
					DocLineHeader.Add("RealQuantity",CommandeQuantity);
					DocLineHeader.Add("StorehouseId",StorehouseId);
					// Only stock-managed lines point at the movement Id taken earlier, matching
					// the StockMovement row that is inserted only for them.
					if (DocLineHeader["ManageStock"].ToString()=="True")
					{
						DocLineHeader.Add("StockMovementId",CurrentStockMovementId);
					}
					DocLineHeader.Add("NomenclatureLevel","0");
					DocLineHeader.Add("IsPrintable","1");
					DocLineHeader.Add("QuantityDecimalNumber","0");
					if (CommandeLoT!="")
					{
						DocLineHeader.Add("TrackingNumber",CommandeLoT);
					}
					DocLineHeader.Add("HasTrackingDispatch","False");
					DocLineHeader.Add("PricesDecimalNumber","2");
					DocLineHeader.Add("IsManagedByCountermark","False");
					DocLineHeader.Add("IsCountermarkInitiated","False");
					DocLineHeader.Add("UnitEcotaxAmountVatExcluded","0");
					DocLineHeader.Add("UnitEcotaxAmountVatIncluded","0");
					DocLineHeader.Add("EcotaxAmountVatExcluded","0");
					DocLineHeader.Add("EcotaxAmountVatIncluded","0");
					// The new line starts with no ordered, delivered or remaining quantity.
					// Delivery progress is tracked on the origin line, which is updated further
					// down.
					DocLineHeader.Add("OrderedQuantity","0");
					DocLineHeader.Add("DeliveredQuantity","0");
					DocLineHeader.Add("RemainingQuantityToDeliver","0");
					
					if (VersionSix || VersionSixB)
					{
						DocLineHeader.Add("RemainingQuantityToInvoice",CommandeQuantity);
					}
					DocLineHeader.Add("VatMode","1");
					DocLineHeader.Add("NumberOfItemByPackage","0");
					
					DocLineHeader.Add("Volume","0");
					DocLineHeader.Add("Weight","0");
					DocLineHeader.Add("NetWeight","0");
					DocLineHeader.Add("UseComponentVat","False");
					
					if (VersionSevenB==false)
					{
						DocLineHeader.Add("ComponentDistributionPercentage","0");
						DocLineHeader.Add("DistributionPercentage","0");
					}
					// The Real* amounts take the unrounded totals, except the two
					// financial-discount ones, which take the values rounded to two decimals
					// above.
					DocLineHeader.Add("RealNetAmountVatExcluded",TotalAmountVatExcluded.ToString());
					DocLineHeader.Add("RealNetAmountVatExcludedWithDiscount",TotalAmountVatExcludedWithDiscount.ToString());
					DocLineHeader.Add("RealNetAmountVatIncluded",NetAmountVatIncluded.ToString());
					DocLineHeader.Add("RealNetAmountVatIncludedWithDiscount",NetAmountVatIncludedWithDiscount.ToString());
					DocLineHeader.Add("RealNetAmountVatExcludedWithDiscountAndFinancialDiscount",NetAmountVatExcludedWithDiscount2.ToString());
					DocLineHeader.Add("RealNetAmountVatIncludedWithDiscountAndFinancialDiscount",NetAmountVatExcludedWithDiscount3.ToString());
					DocLineHeader.Add("Discounts0_UnitDiscountRate","0");
					DocLineHeader.Add("Discounts0_UnitDiscountAmountVatExcluded","0");
					DocLineHeader.Add("Discounts0_UnitDiscountAmountVatIncluded","0");
					DocLineHeader.Add("Discounts0_DiscountType","1");
					DocLineHeader.Add("Discounts1_UnitDiscountRate","0");
					DocLineHeader.Add("Discounts1_UnitDiscountAmountVatExcluded","0");
					DocLineHeader.Add("Discounts1_UnitDiscountAmountVatIncluded","0");
					DocLineHeader.Add("Discounts1_DiscountType","");
					DocLineHeader.Add("Discounts2_UnitDiscountRate","0");
					DocLineHeader.Add("Discounts2_UnitDiscountAmountVatExcluded","0");
					DocLineHeader.Add("Discounts2_UnitDiscountAmountVatIncluded","0");
					DocLineHeader.Add("Discounts2_DiscountType","");
					DocLineHeader.Add("RealNetAmountVatExcludedWithParentDiscount",TotalAmountVatExcluded.ToString());
					DocLineHeader.Add("RealNetAmountVatIncludedWithParentDiscount",NetAmountVatIncluded.ToString());
					DocLineHeader.Add("NetPriceVatExcludedWithParentDiscount",DocLineHeader["NetPriceVatExcluded"]);
					DocLineHeader.Add("NetPriceVatIncludedWithParentDiscount",NetPriceVatIncluded.ToString());
					DocLineHeader.Add("NotIncluded","False");
					DocLineHeader.Add("sysEditCounter","1");
					
					// Récupération du montant TTC Ecopart de l'article
					string EcoTaxValue="";
					// The ecotax lookup uses the EcotaxId copied onto the line. With no Id or no
					// matching row, the ecotax fields stay at the zeros added above and the
					// running ecotax totals are unchanged.
					object oEcotaxID=oScalar("SELECT AmountVatInclued FROM Ecotax WHERE Id='"+DocLineHeader["EcotaxId"]+"'");
					if (oEcotaxID!=null && oEcotaxID.ToString()!="")
					{
						EcoTaxValue=oEcotaxID.ToString();
						DocLineHeader["UnitEcotaxAmountVatIncluded"]=EcoTaxValue;
						// The VAT-excluded ecotax is derived from the VAT-included amount using
						// the header's default rate, not the item's rate. For an amount A = 6 and
						// a rate R = 20, the formula 100*A/(100+R) gives 5. The running totals add
						// the unrounded values; only the stored line fields are rounded.
						double UnitEcotaxAmountVatExcluded=100*(Calculate(EcoTaxValue,"1")/(100+Calculate(ServiceOrderHeader["DetailVatAmount0_DetailVatRate"],"1")));
						double EcotaxAmountVatExcluded=Calculate(UnitEcotaxAmountVatExcluded.ToString(),CommandeQuantity);
						LineTotalEcotaxAmountVatIncluded=LineTotalEcotaxAmountVatIncluded+Calculate(EcoTaxValue,CommandeQuantity);
						LineTotalEcotaxAmountVatExcluded=LineTotalEcotaxAmountVatExcluded+EcotaxAmountVatExcluded;
						UnitEcotaxAmountVatExcluded=Math.Round(UnitEcotaxAmountVatExcluded,2);
						EcotaxAmountVatExcluded=Math.Round(EcotaxAmountVatExcluded,2);
						DocLineHeader["UnitEcotaxAmountVatExcluded"]=UnitEcotaxAmountVatExcluded.ToString();
						DocLineHeader["EcotaxAmountVatIncluded"]=Calculate(EcoTaxValue,CommandeQuantity).ToString();
						DocLineHeader["EcotaxAmountVatExcluded"]=EcotaxAmountVatExcluded.ToString();
					}

					// Constitution de la requete d'insertion
					SvcSqlIns=SqlIns("PurchaseDocumentLine",DocLineHeader);
					if (Fake==false) 
					{
						oNonQuery(SvcSqlIns);
						// Mise à jour du stock de l'article existant ou nouveau
						if (DocLineHeader["ManageStock"].ToString()=="True")
						{
							// Stock-managed items have the received quantity added to RealStock
							// and removed from SuppliersOrderedQuantity, on the item and on its
							// StockItem row. Commas become dots so a quantity such as "2,5" forms
							// a valid SQL number. Each StockValue update runs after its RealStock
							// update, so it uses the new stock.
							oNonQuery("UPDATE Item SET RealStock=RealStock + "+CommandeQuantity.Replace(',','.')+", SuppliersOrderedQuantity=SuppliersOrderedQuantity - "+CommandeQuantity.Replace(',','.')+" WHERE Id='"+SqlEscape(DocLineHeader["ItemId"])+"'");
							oNonQuery("UPDATE Item SET StockValue=RealStock*Pump WHERE Id='"+SqlEscape(DocLineHeader["ItemId"])+"'");
							oNonQuery("UPDATE StockItem SET RealStock=RealStock + "+CommandeQuantity.Replace(',','.')+", SuppliersOrderedQuantity=SuppliersOrderedQuantity - "+CommandeQuantity.Replace(',','.')+" WHERE ItemId='"+SqlEscape(DocLineHeader["ItemId"])+"' AND StorehouseId='"+StorehouseId+"'");
							oNonQuery("UPDATE StockItem SET StockValue=RealStock*Pump WHERE ItemId='"+SqlEscape(DocLineHeader["ItemId"])+"'");
						 
						}
					}
					else 
					{
						ShowNVC(DocLineHeader);
						Print("UPDATE Item SET VirtualStock=VirtualStock + "+CommandeQuantity.Replace(',','.')+", RealStock=RealStock + "+CommandeQuantity.Replace(',','.')+" WHERE Id='"+DocLineHeader["ItemId"]+"'");
						Print("UPDATE StockItem SET VirtualStock=VirtualStock + "+CommandeQuantity.Replace(',','.')+", RealStock=RealStock + "+CommandeQuantity.Replace(',','.')+" WHERE ItemId='"+DocLineHeader["ItemId"]+"'");
					}

					// Recup de l'id de la ligne du doc en cours pour les mouvements de gestion des lots/N° de série
					string OriginCommandLineId="";
					// The new receipt line is found by document, item, lot and its own line order,
					// so two file rows with the same item each resolve to their own line.
					if (CommandeLoT!="")
					{
						object oCommandLineId=oScalar("SELECT Id FROM PurchaseDocumentLine WHERE DocumentId='"+PurchaseDeliveryId+"' AND ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND TrackingNumber='"+SqlEscape(CommandeLoT)+"' AND LineOrder="+DocLineHeader["LineOrder"]);
						// The line was inserted a few steps earlier, and its Id found here is what
						// the stock movement and the association below point to. A null result
						// would throw and end in "PB".
						OriginCommandLineId=oCommandLineId.ToString();
					}
					else
					{
						object oCommandLineId=oScalar("SELECT Id FROM PurchaseDocumentLine WHERE DocumentId='"+PurchaseDeliveryId+"' AND ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND LineOrder="+DocLineHeader["LineOrder"]);
						OriginCommandLineId=oCommandLineId.ToString();
					}
					// Charge un n° de document pour le mouvement de stock associer au document
					DocumentOrder=AutoIncrement("DocumentCounter");
					// Every item line takes its own DocumentCounter value for the movement's
					// DocumentOrder, even when ManageStock is not "True" and no movement is
					// written.
					if (Fake==false) 
					{
						NextAutoIncrement("DocumentCounter",0);
					}
					if (DocLineHeader["ManageStock"].ToString()=="True")
					{
						// Routine d'insertion du mouvement de stock associé au document
						NameValueCollection SrvDocumentStockMovement=new NameValueCollection(CommonFields);
						// The movement reuses the Id taken earlier for this line and points to the
						// new document and to its new line.
						SrvDocumentStockMovement.Add("Id",CurrentStockMovementId);
						SrvDocumentStockMovement.Add("ItemId",oRow["code"].ToString());
						SrvDocumentStockMovement.Add("DocumentId",PurchaseDeliveryId);
						SrvDocumentStockMovement.Add("DocumentLineId",OriginCommandLineId);
						SrvDocumentStockMovement.Add("StorehouseId",StorehouseId);
						SrvDocumentStockMovement.Add("DocumentDate",DateTime.Now.ToString("dd/MM/yyyy 00:00:00"));
						SrvDocumentStockMovement.Add("DocumentOrder",DocumentOrder);
						SrvDocumentStockMovement.Add("DocumentNumber",DocumentNumber);
						SrvDocumentStockMovement.Add("DocumentType","2");
						SrvDocumentStockMovement.Add("DocumentSubType","10");
						SrvDocumentStockMovement.Add("Quantity",CommandeQuantity);
					
						// Recup du pump
						object oItemPump=oScalar("SELECT Pump FROM Item WHERE Id='"+SqlEscape(oRow["code"].ToString())+"'");
						string PumpValue=oItemPump.ToString();

						// Calcul du Stock Réel actuelle
						double ItemStockValue=0;
						// This read comes after the StockItem update above, so it already includes
						// the received quantity. With no StockItem row for the storehouse, the
						// received quantity alone is used. Example: 8 in stock and 2 received
						// gives 10.
						object oItemStockValue=oScalar("SELECT RealStock FROM StockItem WHERE ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND StorehouseId='"+StorehouseId+"'");
						if (oItemStockValue==null)
						{
							ItemStockValue=double.Parse(CommandeQuantity);
						}
						else
						{
							ItemStockValue=double.Parse(oItemStockValue.ToString());
						}

						// Récupération du champ sans arrondis
						string[] CostFields1={"CostPrice","NetPriceVatExcludedWithDiscount"};
						string[] CostFields2={"UnitCost","Pump"};
						// Mise à jour du document sans arrondis
						GetCustomDesc("PurchaseDocumentLine","ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND DocumentId='"+OriginDocumentId+"'",CostFields1,CostFields2,ref SrvDocumentStockMovement);
						double TotalValue=double.Parse(SrvDocumentStockMovement["UnitCost"])*double.Parse(CommandeQuantity);
						
						SrvDocumentStockMovement.Add("Cost",TotalValue.ToString());
						SrvDocumentStockMovement.Add("RealStock",ItemStockValue.ToString());
		
						// Calcul de la valeur du stock actuel
						double TotalStockValue=0;
						// The stock value is cumulative: the StockValue of the latest movement
						// (highest Id) for the item and storehouse plus this receipt's cost.
						// Example: a previous 100 plus a cost of 9 gives 109; with no earlier
						// movement it is 9.
						object oTotalStockValue=oScalar("SELECT TOP 1 StockValue FROM StockMovement WHERE ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND StorehouseId='"+StorehouseId+"' ORDER BY Id DESC");
						if (oTotalStockValue==null)
						{
							TotalStockValue=TotalValue;
						}
						else
						{
							TotalStockValue=TotalValue+double.Parse(oTotalStockValue.ToString());
						}

						SrvDocumentStockMovement.Add("StockValue",TotalStockValue.ToString());
						SrvDocumentStockMovement.Add("MovementType","0");

						// Si l'article est suivi, mise à jour avec le numéro de série
						if (CommandeLoT!="")
						{
							SrvDocumentStockMovement.Add("TrackingNumber",CommandeLoT);
							SrvDocumentStockMovement.Add("TrackingRealStock",CommandeQuantity);
							SrvDocumentStockMovement.Add("TrackingPump","0");
							SrvDocumentStockMovement.Add("TrackingStockValue","0");
						}
						// Sinon mise à jour sans le numéro de série
						else
						{
							SrvDocumentStockMovement.Add("TrackingRealStock",ItemStockValue.ToString());
							SrvDocumentStockMovement.Add("TrackingPump",PumpValue);
							SrvDocumentStockMovement.Add("TrackingStockValue",TotalStockValue.ToString());
						}

						SvcSqlIns=SqlIns("StockMovement",SrvDocumentStockMovement);
						if (Fake==false) 
						{
							oNonQuery(SvcSqlIns);
						}
						else
						{
							ShowNVC(SrvDocumentStockMovement);
						}
					}
					// Si des informations de lot sont saisies
					if (CommandeLoT!="")
					{
						// The item's CostPrice becomes the UnitValue of the tracking row, from
						// which its StockValue is recomputed below.
						object oItemCostPrice=oScalar("SELECT CostPrice FROM Item WHERE Id='"+SqlEscape(oRow["code"].ToString())+"'");
						string CostPriceValue=oItemCostPrice.ToString();

						// Si on gère les N° de série
						if (LotHandling=="1")
						{

							// A serial number gets a new TrackingStockItem row each time. The
							// check at the top of the method already rejected numbers showing a
							// stock of 1 or more.
							NameValueCollection SerialNumberConfig=new NameValueCollection(CommonFields);
							SerialNumberConfig.Add("ItemId",oRow["code"].ToString());
							SerialNumberConfig.Add("StorehouseId",StorehouseId);
							SerialNumberConfig.Add("RealStock",CommandeQuantity);
							SerialNumberConfig.Add("TrackingNumber",CommandeLoT);
							SerialNumberConfig.Add("UnitValue",CostPriceValue);
							SerialNumberConfig.Add("StockValue","0");
							if (VersionSix==true)
							{
								SerialNumberConfig.Add("LocationId","");
							}

							SvcSqlIns=SqlIns("TrackingStockItem",SerialNumberConfig);
							if (Fake==false) 
							{
								oNonQuery(SvcSqlIns);
							}
						}					
						// Sinon on est sur la gestion des N° de lots
						else
						{
							// Controle si le N° de lot existe dans la base
							object oIsNewLot=oScalar("SELECT ItemId FROM TrackingStockItem WHERE ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND TrackingNumber='"+SqlEscape(CommandeLoT)+"' AND StorehouseId='"+StorehouseId+"'");
							// Si oui on met juste à qur la qté du lot
							if (oIsNewLot!=null)
							{
								// An existing lot for the same item and storehouse has the
								// quantity added to it; a lot not yet recorded gets its own row in
								// the else branch.
								if (Fake==false) 
								{
									oNonQuery("UPDATE TrackingStockItem SET RealStock=RealStock + "+CommandeQuantity.Replace(',','.')+" WHERE ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND TrackingNumber='"+SqlEscape(CommandeLoT)+"' AND StorehouseId='"+StorehouseId+"'");
								}
							}
							// Sinon on crée le numéro de lot
							else
							{
								NameValueCollection SerialNumberConfig=new NameValueCollection(CommonFields);
								SerialNumberConfig.Add("ItemId",oRow["code"].ToString());
								SerialNumberConfig.Add("StorehouseId",StorehouseId);
								SerialNumberConfig.Add("RealStock",oRow["qte"].ToString());
								SerialNumberConfig.Add("TrackingNumber",CommandeLoT);
								SerialNumberConfig.Add("UnitValue",CostPriceValue);
								SerialNumberConfig.Add("StockValue","0");
								if (VersionSix==true)
								{
									SerialNumberConfig.Add("LocationId","");
								}

								SvcSqlIns=SqlIns("TrackingStockItem",SerialNumberConfig);
								if (Fake==false) 
								{
									oNonQuery(SvcSqlIns);
								}
							}

						}
						// StockValue is recomputed as RealStock times UnitValue after the row is
						// inserted or updated, so it reflects the new lot or serial quantity.
						oNonQuery("UPDATE TrackingStockItem SET StockValue = RealStock*UnitValue WHERE ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND TrackingNumber='"+SqlEscape(CommandeLoT)+"' AND StorehouseId='"+StorehouseId+"'");
					}
					// Constitution du montant total hT et Ht de chaque ligne d'article
					LineTotalVatExcluded=LineTotalVatExcluded+TotalAmountVatExcluded;
					// These are running sums for the header. The VAT, VAT-included, due and detail
					// sums are replaced after the loop by values recomputed from the summed
					// VAT-excluded amounts at the header rate.
					LineTotalCostPrice=LineTotalCostPrice+Calculate(DocLineHeader["CostPrice"],CommandeQuantity,false);
					LineTotalAmountVatExcludedWithDiscount=LineTotalAmountVatExcludedWithDiscount+TotalAmountVatExcludedWithDiscount;
					LineTotalAmountVatExcludedWithDiscountAndShipping=LineTotalAmountVatExcludedWithDiscountAndShipping+TotalAmountVatExcludedWithDiscountAndShipping;
					LineTotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax=LineTotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax+TotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax;
					LineTotalVatAmountWithoutEcotax=LineTotalVatAmountWithoutEcotax+TotalVatAmountWithoutEcotax;
					LineTotalVatAmount=LineTotalVatAmount+TotalVatAmountWithoutEcotax2;
					LineTotalAmountVatIncluded=LineTotalAmountVatIncluded+TotalAmountVatIncluded;
					LineTotalDueAmount=LineTotalDueAmount+TotalDueAmount;
					LineTotalDetailAmountVatExcluded=LineTotalDetailAmountVatExcluded+DetailAmountVatExcluded;
					LineTotalDetailVatAmount=LineTotalDetailVatAmount+DetailVatAmount;
					LineTotalDetailAmountVatIncluded=LineTotalDetailAmountVatIncluded+DetailAmountVatIncluded;
					LineTotalDetailVatAmountWithoutDeposit=LineTotalDetailVatAmountWithoutDeposit+DetailVatAmountWithoutDeposit;
					LineTotalVatAmountOnDebit=LineTotalVatAmountOnDebit+VatAmountOnDebit;
					LineTotalVatAmountOnDebitWithoutDeposit=LineTotalVatAmountOnDebitWithoutDeposit+VatAmountOnDebitWithoutDeposit;
					// Advances after the item line so the next item or kit line gets the next free
					// order.
					LineOrder=LineOrder+100;
					
					// Mise à jour de l'article source
					string Current_CM_DocumentLine_ID="";
					// When no origin line has this item, the Id stays empty, and both the
					// delivered-quantity update and the association below are skipped.
					object oCurrent_CM_DocumentLine_ID=oScalar("SELECT Id FROM PurchaseDocumentLine WHERE ItemId='"+SqlEscape(oRow["code"].ToString())+"' AND DocumentId='"+OriginDocumentId+"'");
					if (oCurrent_CM_DocumentLine_ID!=null)
					{
						Current_CM_DocumentLine_ID=oCurrent_CM_DocumentLine_ID.ToString();
					}
					if (Fake==false && Current_CM_DocumentLine_ID!="")
					{
						// The delivered quantity grows by the received amount, the remainder is
						// recomputed, and a negative remainder is clamped to zero. Example:
						// Quantity 10, DeliveredQuantity 6 and a receipt of 5 give 11 delivered, a
						// remainder of -1 stored as 0, and DeliveryState '2'.
						oNonQuery("UPDATE PurchaseDocumentLine SET DeliveredQuantity=DeliveredQuantity + "+CommandeQuantity.Replace(',','.')+" WHERE Id='"+Current_CM_DocumentLine_ID+"'");
						oNonQuery("UPDATE PurchaseDocumentLine SET RemainingQuantityToDeliver=(Quantity - DeliveredQuantity) WHERE Id='"+Current_CM_DocumentLine_ID+"'");
						double CurrentRemainingQuantityToDeliver=0;
						object oCurrentRemainingQuantityToDeliver=oScalar("SELECT RemainingQuantityToDeliver FROM PurchaseDocumentLine WHERE Id='"+Current_CM_DocumentLine_ID+"'");
						if (oCurrentRemainingQuantityToDeliver!=null)
						{
							CurrentRemainingQuantityToDeliver=double.Parse(oCurrentRemainingQuantityToDeliver.ToString());
							if (CurrentRemainingQuantityToDeliver<0)
							{
								oNonQuery("UPDATE PurchaseDocumentLine SET RemainingQuantityToDeliver=0 WHERE Id='"+Current_CM_DocumentLine_ID+"'");
							}
						}

						double CurrentRemainingQuantityToDispatch=0;
						// The remainder is read again after the clamp. Zero or less marks the
						// origin line '2'; anything else marks it '1'.
						object oCurrentRemainingQuantityToDispatch=oScalar("SELECT RemainingQuantityToDeliver FROM PurchaseDocumentLine WHERE Id='"+Current_CM_DocumentLine_ID+"'");
						if (oCurrentRemainingQuantityToDispatch!=null)
						{
							CurrentRemainingQuantityToDispatch=double.Parse(oCurrentRemainingQuantityToDispatch.ToString());
						}

						if (CurrentRemainingQuantityToDispatch<=0)
						{
							// Si la réception est totalement terminée, mise à jour du status de l'article en conséquence
							oNonQuery("UPDATE PurchaseDocumentLine SET DeliveryState='2' WHERE Id='"+Current_CM_DocumentLine_ID+"'");
						}
						else
						{
							// Actualisation du status des articles de la commande en fonction de ce BR
							oNonQuery("UPDATE PurchaseDocumentLine SET DeliveryState='1' WHERE Id='"+Current_CM_DocumentLine_ID+"'");
						}
					}
					// Création des relations entre les documents
					if (Current_CM_DocumentLine_ID!="")
					{
						// Links the origin line to the new line with the received quantity, using
						// fixed origin and transferred type codes.
						NameValueCollection DocAssociation=new NameValueCollection(CommonFields);
						DocAssociation.Add("Id","NEWID()");
						DocAssociation.Add("OriginDocumentId",OriginDocumentId);
						DocAssociation.Add("OriginLineId",Current_CM_DocumentLine_ID);
						DocAssociation.Add("OriginDocumentType","1");
						DocAssociation.Add("OriginDocumentSubType","2");
						DocAssociation.Add("TransferedLineId",OriginCommandLineId);
						DocAssociation.Add("TransferedDocumentType","1");
						DocAssociation.Add("TransferedDocumentSubType","3");
						DocAssociation.Add("TransferedDocumentId",PurchaseDeliveryId);
						DocAssociation.Add("Quantity",CommandeQuantity);
						DocAssociation.Add("RealQuantity",CommandeQuantity);
						DocAssociation.Add("IsCountermark","False");

						SvcSqlIns=SqlIns("DocumentLineAssociation",DocAssociation);
						if (Fake==false) 
						{
							oNonQuery(SvcSqlIns);
						}
						else
						{
							Print(SvcSqlIns);
						}
					}
					// Si l'article est un article suivi en N° de série, routine d'insertion des ligne de suivi de désignation
					if (LotHandling=="1")
					{
						NameValueCollection SrvOrderLineDispatch=new NameValueCollection(CommonFields);
						SrvOrderLineDispatch.Add("DocumentLineId",OriginCommandLineId);
						SrvOrderLineDispatch.Add("ItemId",oRow["code"].ToString());
						SrvOrderLineDispatch.Add("StorehouseId",StorehouseId);
						SrvOrderLineDispatch.Add("TrackingNumber",CommandeLoT);
						SrvOrderLineDispatch.Add("Quantity",CommandeQuantity);
						SrvOrderLineDispatch.Add("StockMovementId",CurrentStockMovementId);
						SrvOrderLineDispatch.Add("DispatchIndex",DispatchOrder.ToString());
						SrvOrderLineDispatch.Add("OriginQuantity","0");
						DispatchOrder=DispatchOrder+100;
					}
				}
				// With VersionSixB, a PurchaseDocumentEx row keyed by the new document's Id is
				// inserted, with every furniture ecotax amount at zero for VAT details 0 to 5.
				// Unlike the other inserted collections, it does not start from CommonFields.
				if (VersionSixB==true)
				{
					// PurchaseDocumentEx
					NameValueCollection Ex=new NameValueCollection();
					Ex.Add("Id",PurchaseDeliveryId);
					Ex.Add("EcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("EcotaxFurnitureVatAmount","0");
					Ex.Add("EcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("EcotaxFurnitureAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("EcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("EcotaxFurnitureAmountIncludedToDueAmount","0");
					Ex.Add("CurrencyEcotaxFurnitureVatAmount","0");
					Ex.Add("CurrencyEcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("CurrencyEcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("CurrencyEcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("CurrencyEcotaxFurnitureAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("CurrencyEcotaxFurnitureAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount0_EcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount0_EcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount0_EcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount0_TaxFurnitAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount0_TaxFurnitAmountVatIncludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount0_EcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount0_CurrencyEcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount0_CurrencyEcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount0_CurrencyEcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount0_CurTaxFurnitAmountVatExcludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount0_CurTaxFurnitAmountVatIncludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount0_CurEcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount1_EcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount1_EcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount1_EcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount1_TaxFurnitAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount1_TaxFurnitAmountVatIncludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount1_EcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount1_CurrencyEcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount1_CurrencyEcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount1_CurrencyEcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount1_CurTaxFurnitAmountVatExcludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount1_CurTaxFurnitAmountVatIncludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount1_CurEcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount2_EcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount2_EcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount2_EcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount2_TaxFurnitAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount2_TaxFurnitAmountVatIncludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount2_EcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount2_CurrencyEcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount2_CurrencyEcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount2_CurrencyEcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount2_CurTaxFurnitAmountVatExcludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount2_CurTaxFurnitAmountVatIncludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount2_CurEcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount3_EcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount3_EcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount3_EcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount3_TaxFurnitAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount3_TaxFurnitAmountVatIncludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount3_EcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount3_CurrencyEcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount3_CurrencyEcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount3_CurrencyEcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount3_CurTaxFurnitAmountVatExcludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount3_CurTaxFurnitAmountVatIncludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount3_CurEcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount4_EcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount4_EcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount4_EcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount4_TaxFurnitAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount4_TaxFurnitAmountVatIncludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount4_EcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount4_CurrencyEcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount4_CurrencyEcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount4_CurrencyEcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount4_CurTaxFurnitAmountVatExcludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount4_CurTaxFurnitAmountVatIncludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount4_CurEcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount5_EcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount5_EcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount5_EcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount5_TaxFurnitAmountVatExcludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount5_TaxFurnitAmountVatIncludedIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount5_EcotaxFurnitureVatAmountIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount5_CurrencyEcotaxFurnitureAmountVatExcluded","0");
					Ex.Add("DetailVatAmount5_CurrencyEcotaxFurnitureAmountVatIncluded","0");
					Ex.Add("DetailVatAmount5_CurrencyEcotaxFurnitureVatAmount","0");
					Ex.Add("DetailVatAmount5_CurTaxFurnitAmountVatExcludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount5_CurTaxFurnitAmountVatIncludIncludedToDueAmount","0");
					Ex.Add("DetailVatAmount5_CurEcotaxFurnitureVatAmountIncludedToDueAmount","0");

					SvcSqlIns=SqlIns("PurchaseDocumentEx",Ex);
					if (Fake==false) 
					{
						oNonQuery(SvcSqlIns);
					}
				}

				// Routine d'insertion des kits
				foreach (DataRow Line in oServiceOrderLinesAndKits.Tables[0].Rows)
				{
					if (Line["LineType"].ToString()=="4")
					{
						if (DedupComponentsFilter[Line["Id"].ToString()]==null || DedupComponentsFilter[Line["Id"].ToString()]=="") 
						{
							NameValueCollection DocLineHeader=new NameValueCollection(CommonFields);
							DocLineHeader.Add("Id","NEWID()");
							DocLineHeader.Add("DocumentId",PurchaseDeliveryId);
							DocLineHeader.Add("LineType",Line["LineType"].ToString());
							DocLineHeader.Add("LineOrder",LineOrder.ToString());
							DocLineHeader.Add("VatMode","NULL");
							DedupComponentsFilter[Line["Id"].ToString()]="Done";

							for (int col=0;col<oServiceOrderLinesAndKits.Tables[0].Columns.Count;col++)
							{
								if (Filter1[oServiceOrderLinesAndKits.Tables[0].Columns[col].ColumnName]==null || Filter1[oServiceOrderLinesAndKits.Tables[0].Columns[col].ColumnName]=="")
								{
									if (Line[col].ToString().Trim()!="")
									{
										DocLineHeader.Add(oServiceOrderLinesAndKits.Tables[0].Columns[col].ColumnName,Line[col].ToString().Trim());
									}
								}
							}

							LineOrder=LineOrder+100;

							SvcSqlIns=SqlIns("PurchaseDocumentLine",DocLineHeader);
							if (Fake==false) 
							{
								oNonQuery(SvcSqlIns);
							}
							else
							{
								ShowNVC(DocLineHeader);
							}
						}
					}
				}
				// Incidences des montants restants
				LineTotalAmountVatExcludedWithDiscountAndShipping=Calculate(LineTotalAmountVatExcludedWithDiscountAndShipping.ToString(),"1",ServiceOrderHeader["ShippingAmountVatExcluded"]);
				LineTotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax=Calculate(LineTotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax.ToString(),"1",ServiceOrderHeader["ShippingAmountVatExcluded"]);
				LineTotalVatAmountWithoutEcotax=VatCalculate(LineTotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax.ToString(),ServiceOrderHeader["DetailVatAmount0_DetailVatRate"]);
				LineTotalVatAmount=VatCalculate(LineTotalAmountVatExcludedWithDiscountAndShipping.ToString(),ServiceOrderHeader["DetailVatAmount0_DetailVatRate"]);
				LineTotalAmountVatIncluded=Calculate(LineTotalAmountVatExcludedWithDiscountAndShipping.ToString(),"1",LineTotalVatAmount.ToString());
				LineTotalDueAmount=LineTotalAmountVatIncluded;
				LineTotalDetailAmountVatExcluded=LineTotalAmountVatExcludedWithDiscountAndShipping;
				LineTotalDetailVatAmount=LineTotalVatAmountWithoutEcotax;
				LineTotalDetailAmountVatIncluded=LineTotalAmountVatIncluded;
				LineTotalDetailVatAmountWithoutDeposit=LineTotalVatAmountWithoutEcotax;
				LineTotalVatAmountOnDebit=LineTotalVatAmountWithoutEcotax;
				LineTotalVatAmountOnDebitWithoutDeposit=LineTotalVatAmountWithoutEcotax;
			
				// The discount amount comes from the undiscounted total and the header's
				// DiscountRate, using VatCalculate, the same helper that computes the VAT amounts.
				double LineTotalDiscount=VatCalculate(LineTotalVatExcluded.ToString(),ServiceOrderHeader["DiscountRate"]);
				double TotalAmountWithFinancialDiscount=LineTotalAmountVatExcludedWithDiscountAndShipping;
				LineTotalAmountVatExcludedWithDiscount=Math.Round(LineTotalAmountVatExcludedWithDiscount,2);
				// The ecotax VAT is the difference between the two running ecotax totals, for
				// example 6 - 5 = 1.
				LineTotalEcotaxVatAmount=LineTotalEcotaxAmountVatIncluded-LineTotalEcotaxAmountVatExcluded;

				// Eco repeats the test made on the option at the start, so it matches the
				// IsEcotaxAmountIncludedToDueAmount flag written on the header.
				bool Eco;
				if (oIncludedEcoTaxOption==null)
				{
					Eco=false;
				}
				else
				{
					if (oIncludedEcoTaxOption.ToString()=="True")
					{
						Eco=true;
					}
					else
					{
						Eco=false;
					}
				}

				// Mise à jour de l'entête du document
				NameValueCollection ServiceOrderHeader2=new NameValueCollection();
				ServiceOrderHeader2.Add("AmountVatExcluded",LineTotalVatExcluded.ToString());
				ServiceOrderHeader2.Add("CostPrice",LineTotalCostPrice.ToString());
				ServiceOrderHeader2.Add("DiscountAmount",LineTotalDiscount.ToString());
				ServiceOrderHeader2.Add("AmountWithFinancialDiscount",TotalAmountWithFinancialDiscount.ToString());
				ServiceOrderHeader2.Add("AmountVatExcludedWithDiscount",LineTotalAmountVatExcludedWithDiscount.ToString());
				ServiceOrderHeader2.Add("AmountVatExcludedWithDiscountAndShipping",LineTotalAmountVatExcludedWithDiscountAndShipping.ToString());
				ServiceOrderHeader2.Add("AmountVatExcludedWithDiscountAndShippingWithoutEcotax",LineTotalAmountVatExcludedWithDiscountAndShippingWithoutEcotax.ToString());
				ServiceOrderHeader2.Add("VatAmountWithoutEcotax",LineTotalVatAmountWithoutEcotax.ToString());
				
				// With the option off, the VAT, VAT-included and due amounts leave ecotax out;
				// with it on, the ecotax VAT and the VAT-included ecotax are added. Example: VAT
				// 20 and ecotax VAT 1 give a VatAmount of 21.
				if (Eco==false)
				{
					ServiceOrderHeader2.Add("VatAmount",Math.Round(LineTotalVatAmount,2).ToString());
					ServiceOrderHeader2.Add("AmountVatIncluded",LineTotalAmountVatIncluded.ToString());
					ServiceOrderHeader2.Add("TotalDueAmount",LineTotalDueAmount.ToString());
				}
				else
				{
					ServiceOrderHeader2.Add("VatAmount",Math.Round(LineTotalVatAmount+LineTotalEcotaxVatAmount,2).ToString());
					ServiceOrderHeader2.Add("AmountVatIncluded",(LineTotalAmountVatIncluded+LineTotalEcotaxAmountVatIncluded).ToString());
					ServiceOrderHeader2.Add("TotalDueAmount",(LineTotalDueAmount+LineTotalEcotaxAmountVatIncluded).ToString());
				}
				ServiceOrderHeader2.Add("DetailVatAmount0_DetailAmountVatExcluded",LineTotalDetailAmountVatExcluded.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_DetailVatAmount",LineTotalDetailVatAmount.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_DetailAmountVatIncluded",LineTotalDetailAmountVatIncluded.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_DetailVatAmountWithoutDepositAmount",LineTotalDetailVatAmountWithoutDeposit.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_VatAmountOnDebit",LineTotalVatAmountOnDebit.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_VatAmountOnDebitWithoutDeposit",LineTotalVatAmountOnDebitWithoutDeposit.ToString());
				ServiceOrderHeader2.Add("EcoTaxAmountVatIncluded",LineTotalEcotaxAmountVatIncluded.ToString());
				ServiceOrderHeader2.Add("EcotaxAmountVatExcluded",LineTotalEcotaxAmountVatExcluded.ToString());
				ServiceOrderHeader2.Add("EcotaxVatAmount",LineTotalEcotaxVatAmount.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_EcotaxAmountVatExcluded",LineTotalEcotaxAmountVatExcluded.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_EcotaxAmountVatIncluded",LineTotalEcotaxAmountVatIncluded.ToString());
				ServiceOrderHeader2.Add("DetailVatAmount0_EcotaxVatAmount",LineTotalEcotaxVatAmount.ToString());
			
				// SqlUpd updates the new header by its Id with only these keys, so the other
				// fields keep the values from the insert.
				SvcSqlIns=SqlUpd("PurchaseDocument",ServiceOrderHeader2,PurchaseDeliveryId);
				if (Fake==false) 
				{
					oNonQuery(SvcSqlIns);
				}
				else
				{
					ShowNVC(ServiceOrderHeader2);
				}
				
				// Màj  des montants de TVA du document
				GetTVARates(oDs,PurchaseDeliveryId,Eco,LineTotalEcotaxVatAmount,LineTotalEcotaxAmountVatIncluded);

				// Màj du status du Bon créé
				NameValueCollection ServiceOrderHeader3=new NameValueCollection();
				// The origin header gets the state worked out before any writes, from the file
				// quantities against the remaining quantities at that time, not from the per-line
				// states just written. TransferedDocumentId points it at the new document.
				ServiceOrderHeader3.Add("DeliveryState",oNewDeliveryState);
				ServiceOrderHeader3.Add("TransferedDocumentId",PurchaseDeliveryId);
				SvcSqlIns=SqlUpd("PurchaseDocument",ServiceOrderHeader3,OriginDocumentId);
				if (Fake==false) 
				{
					oNonQuery(SvcSqlIns);
				}
				else
				{
					Print(SvcSqlIns);
				}
				// Reached only when every check passed and every write above ran without an
				// exception.
				return "OK";
			}
			catch (Exception ex)
			{
				// Any exception is logged and turned into "PB". The caller then rolls back the
				// transaction that holds the writes already made.
				Log("InsCM",ex);
				return "PB";
			}
		}
	}
}
