/*
 * Keeps one module's messages keyed by 16-bit enum values, together with a severity filter bitmask
 * exposed as boolean properties and a module id. AddMessage stores texts, either at an explicit
 * value or at the value after the last one added, and rejects duplicates. GetMessageId combines
 * the module id with an enum value, and GetMessageText prefixes the stored text with the module
 * name. The Id should be set before message ids are computed, since it defaults to 0.
 */
using System;
using System.Collections.Generic;

namespace LogPreprocessor
{
    public class CLogModule
    {
        //
        // The public "Allow" properties control severity filtering
        //
        private SEVERITY_FILTER_ENUM Enabled_Messages;

        /// <summary>
        /// Value the one-argument AddMessage uses; each successful add sets it to the added value
        /// plus one, so an explicit value restarts the sequence from there.
        /// </summary>
        private UInt16 Next_Enum_Value;

        /// <summary>
        /// SortedList keeps keys ascending, so EnumValues lists them in numeric order whatever
        /// order they were added in.
        /// </summary>
        private SortedList<UInt16, String> Messages;

        private UInt16 Module_Id;

        private String Module_Name;

        //
        // Constructor
        //
        public CLogModule(String module_name)
        {
            // Default is 14, meaning exception, event and error are allowed but info is not.
            Enabled_Messages = SEVERITY_FILTER_ENUM.LOG_ALLOW_DEFAULT;
            Next_Enum_Value = 0;
            Messages = new SortedList<UInt16, String>();
            Module_Id = 0;
            Module_Name = module_name;
        }

        //
        // Public properties
        //
        public bool AllowAll        
        {
            get                     
            { 
                // True only when all four bits are set; setting false clears all four, leaving the
                // same state as AllowNone.
                return (Enabled_Messages == SEVERITY_FILTER_ENUM.LOG_ALLOW_ALL); 
            }
            set                     
            { 
                if(value == false)
                    Enabled_Messages &= ~SEVERITY_FILTER_ENUM.LOG_ALLOW_ALL;
                else
                    Enabled_Messages |= SEVERITY_FILTER_ENUM.LOG_ALLOW_ALL; 
            }
        }
        public bool AllowError      
        { 
            get                     
            { 
                // Each single-severity getter tests only its own bit, so it is unaffected by the
                // other three.
                if ((Enabled_Messages & SEVERITY_FILTER_ENUM.LOG_ALLOW_ERROR) > 0)
                    return true;
                else
                    return false; 
            }
            set                     
            { 
                if(value == false)
                    Enabled_Messages &= ~SEVERITY_FILTER_ENUM.LOG_ALLOW_ERROR;
                else
                    Enabled_Messages |= SEVERITY_FILTER_ENUM.LOG_ALLOW_ERROR; 
            }
        }
        public bool AllowEvent      
        { 
            get                     
            { 
                if ((Enabled_Messages & SEVERITY_FILTER_ENUM.LOG_ALLOW_EVENT) > 0)
                    return true;
                else
                    return false; 
            }
            set                     
            { 
                if(value == false)
                    Enabled_Messages &= ~SEVERITY_FILTER_ENUM.LOG_ALLOW_EVENT;
                else
                    Enabled_Messages |= SEVERITY_FILTER_ENUM.LOG_ALLOW_EVENT; 
            }
        }
        public bool AllowException  
        { 
            get                     
            { 
                if ((Enabled_Messages & SEVERITY_FILTER_ENUM.LOG_ALLOW_EXCEPTION) > 0)
                    return true;
                else
                    return false; 
            }
            set                     
            { 
                if(value == false)
                    Enabled_Messages &= ~SEVERITY_FILTER_ENUM.LOG_ALLOW_EXCEPTION;
                else
                    Enabled_Messages |= SEVERITY_FILTER_ENUM.LOG_ALLOW_EXCEPTION; 
            }
        }
        public bool AllowInfo       
        { 
            get                     
            { 
                if ((Enabled_Messages & SEVERITY_FILTER_ENUM.LOG_ALLOW_INFO) > 0)
                    return true;
                else
                    return false; 
            }
            set                     
            { 
                if(value == false)
                    Enabled_Messages &= ~SEVERITY_FILTER_ENUM.LOG_ALLOW_INFO;
                else
                    Enabled_Messages |= SEVERITY_FILTER_ENUM.LOG_ALLOW_INFO; 
            }
        }
        public bool AllowNone       
        { 
            get                     
            { 
                // True only when no bit is set.
                return (Enabled_Messages == SEVERITY_FILTER_ENUM.LOG_ALLOW_NONE); 
            }
            set                     
            { 
                // Assigning false is ignored and leaves the current bits as they are.
                if(value == true)
                    Enabled_Messages = SEVERITY_FILTER_ENUM.LOG_ALLOW_NONE; 
            }
        }
        public IList<UInt16> EnumValues 
        { 
            // Read-only list of the keys in ascending order, not a copy of them.
            get { return Messages.Keys; } 
        }
        public UInt16 Id            
        { 
            get 
                { 
                    return Module_Id; 
                }
            set 
                { 
                    Module_Id = value; 
                } 
        }
        public UInt16 NextEnumValue 
        { 
            get 
                { 
                    return Next_Enum_Value; 
                }
            set 
                { 
                    Next_Enum_Value = value; 
                } 
        }
        public String Name          
        { 
            get 
                { 
                    return Module_Name; 
                } 
        }

        //
        // Public methods
        //
        public void AddMessage(String sMessageText)
        {
            // Example: adding "A" gives 0, then "B" at 5 gives 5, then "C" gives 6.
            AddMessage(sMessageText, Next_Enum_Value);
        }
        public void AddMessage(String sMessageText, UInt16 iMessageValue)
        {
            if (Messages.ContainsKey(iMessageValue) == true)
            {
                // On a duplicate the first text is kept and Next_Enum_Value is left unchanged.
                Console.Error.WriteLine("Warning: The module \"{0}\" contains more than one message with the same ID ({1}). One was dropped.", Module_Name, iMessageValue);
                return;
            }
            Messages.Add(iMessageValue, sMessageText);
            Next_Enum_Value = iMessageValue;
            // At 65535 this wraps to 0 in the default unchecked context.
            Next_Enum_Value++;
        }
        public UInt16 GetMessageId(UInt16 iEnumValue)
        {
            // Example: Id 3 and enum 7 give 775. Enum values of 256 or more run into the next id's
            // range (Id 0 with 256 equals Id 1 with 0), and products above 65535 are truncated by
            // the cast.
            return (UInt16)(Module_Id * 256 + iEnumValue);
        }
        public String GetMessageText(UInt16 iEnumValue)
        {
            // Throws KeyNotFoundException for a value never added. Example: Name "Net" with text
            // "Down" gives "Net_Down".
            return String.Format("{0}_{1}", Module_Name, Messages[iEnumValue]);
        }

        //
        // Severity filter flags
        //
        private enum SEVERITY_FILTER_ENUM : byte
        {
            /// <summary>
            /// Single-bit flags that combine by OR, and DEFAULT and ALL are such combinations.
            /// </summary>
            LOG_ALLOW_NONE = 0,
            LOG_ALLOW_INFO = 1,
            LOG_ALLOW_EXCEPTION = 2,
            LOG_ALLOW_EVENT = 4,
            LOG_ALLOW_ERROR = 8,
            LOG_ALLOW_DEFAULT = 14,
            LOG_ALLOW_ALL = 15,
        }
    }
}
