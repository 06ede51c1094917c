/*
 * Resolves once, from local XML configuration, which budget-variation implementation is active,
 * and exposes yes/no checks for the V12 variants. It also converts a DataTable to a list of
 * dictionaries, builds web permissions from a base helper's rights, and forwards V12 suspension
 * requests to the shell with the helper's configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Security.Principal;



using NorbeNix;
using NorbeNix.Xml.ConfigLocal;

using DORSARIO.WebBudget.Common;



using DORSARIOPermission;
using DORSARIO.Proxy;


namespace NorbeNix.DORSARIONetService01 {
    public static class V12CommonHelper {
		
		public enum VarBdgImplementationContextEnum { V11Version = 0, V12VersionWeb = 1, V12VersionAuto = 2 }
		
		/// <summary>
		/// Read only while the cache is empty; changing it after the context has been resolved has
		/// no effect on the result.
		/// </summary>
		public static VarBdgImplementationContextEnum DefaultImplementationContext = VarBdgImplementationContextEnum.V11Version;
		
		internal static VarBdgImplementationContextEnum? _currentimplementationcontext = null;

        /// <summary>
        /// An instance is passed to the local config lookup in _GetImplementationContext.
        /// </summary>
        public class ClassForGenericXmlAttribute {
        }
		
		internal static VarBdgImplementationContextEnum _GetImplementationContext() {
			if (!_currentimplementationcontext.HasValue) { 
				// The context is worked out first and stored once, so a thread reading at the same
				// time never sees the default in place of the configured value; a failed parse still
				// fills the cache with the default.
				VarBdgImplementationContextEnum context = DefaultImplementationContext;
			
				string tmp = ConfigLocalXmlHelper._GetLocalConfigAttribute(new ClassForGenericXmlAttribute(), "VarBdgImplementationContext");		
				int implementationcontext = 0;
				// Only integers that are defined enum values are used. "2" gives V12VersionAuto,
				// while "5" or "abc" leaves the default in place.
				if (tmp != null && Int32.TryParse(tmp, out implementationcontext))
					if (Enum.IsDefined(typeof(VarBdgImplementationContextEnum), implementationcontext))
						context = (VarBdgImplementationContextEnum) implementationcontext;		
				_currentimplementationcontext = context;
		
			}
			return _currentimplementationcontext.Value;
		}
		
		internal static bool _IsV12Context { 
			get { 
				// True for either V12 variant; V11Version gives false.
				return _GetImplementationContext() == VarBdgImplementationContextEnum.V12VersionWeb || _GetImplementationContext() == VarBdgImplementationContextEnum.V12VersionAuto;
			}
		}
		
		internal static bool _IsV12ContextWeb { 
			get { 
				return _GetImplementationContext() == VarBdgImplementationContextEnum.V12VersionWeb;
			}
		}
		internal static bool _IsV12ContextAuto {
			get {
				return _GetImplementationContext() == VarBdgImplementationContextEnum.V12VersionAuto;
			}
		} 
		
        /// <summary>
        /// Builds one OrderedDictionary per row, keyed by column name in column order, and stores
        /// values as they are, DBNull included. An empty table gives an empty list.
        /// </summary>
        public static List<OrderedDictionary> DataTableToDictionary(DataTable dt) {
            List<OrderedDictionary> retlist = new List<OrderedDictionary>();
            OrderedDictionary tmp;

            foreach (DataRow dr in dt.Rows) {
                tmp = new OrderedDictionary();
                foreach (DataColumn dc in dt.Columns) {
                    tmp.Add(dc.ColumnName, dr[dc]);
                }
                retlist.Add(tmp);
            }

            return retlist;
        }
        

        
        /// <summary>
        /// Omitted filters stay null when passed on to GetUserRights.
        /// </summary>
        public static DORSARIOWebPermission WebPermissionFactory(WebCommonBaseHelper BaseHelper, string TipoEntita = null, string PuntoDiVista = null, int? Banca = null) {
            return CommonFactory.GetWebPermission(BaseHelper.CurrentPropertyBag, BaseHelper.GetUserRights(TipoEntita, PuntoDiVista, Banca), BaseHelper.DBWebBudget);
        }

        
        public static WindowsIdentity ApplicationIdentity {
            // Returns a new identity object for the current Windows account on each read.
            get { return WindowsIdentity.GetCurrent(); }
        }
		
        public static void AttivaV12SospensioneVar(WebCommonBaseHelper v12basehelper) {
            
            Shell.AttivaSospensioneVariazioniV12(v12basehelper.Context.Config);
        }

        public static void AnnullaV12SospensioneVar(WebCommonBaseHelper v12basehelper) {
            
            Shell.AnnullaSospensioneVariazioniV12(v12basehelper.Context.Config);
        }

    }
}
