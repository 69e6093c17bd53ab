/*
 * Turns recipe JSON text into a Recipe whose steps hold typed unit objects, and produces filtered
 * JSON views of a recipe. Load deserializes the text, then re-reads each step unit as a concrete
 * unit class chosen from the unit's name and the header's chamber type. ShowEAPRecipe and
 * ShowToleranceRecipe take recipe JSON plus already loaded steps, and use the IsTolerance
 * attribute on those steps' unit properties to strip either the tolerance fields or all the
 * others. Header and Steps raise PropertyChanged when replaced, so views bound to them refresh.
 */
using System.IO.Ports;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;


namespace Venus_Core
{
	public class Recipe : INotifyPropertyChanged
	{
		public Recipe()
		{

		}

		/// <summary>
		/// A new Recipe starts with an empty header rather than null.
		/// </summary>
		private RecipeHead m_Header = new RecipeHead();
        public RecipeHead Header
        {
            get { return m_Header; }
            set
            {
                m_Header = value;
                InvokePropertyChanged("Header");
            }
        }

        /// <summary>
        /// Starts null, and Load walks it directly, so recipe JSON passed to Load must contain
        /// Steps.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<RecipeStep> m_Steps;
        public System.Collections.ObjectModel.ObservableCollection<RecipeStep> Steps
        {
            get { return m_Steps; }
            set
            {
                m_Steps = value;
                InvokePropertyChanged("Steps");
            }
        }

        /// <summary>
        /// recipeFile holds the JSON text itself, not a path. Returns null when the text
        /// deserializes to null, for example the JSON literal null.
        /// </summary>
        public static Recipe Load(string recipeFile)
		{
			Recipe recipe = null;

			string content = recipeFile;
            recipe = Newtonsoft.Json.JsonConvert.DeserializeObject<Recipe>(content);

			if (recipe == null)
			{
				return null;
			}

			foreach (RecipeStep step in recipe.Steps)
			{
				// Collects the typed replacements for this step's units; a unit whose name matches
				// no case below is never added, so it is dropped from the step.
				ObservableCollection <object> fixData = new ObservableCollection<object>();
   
				for (int i = 0; i <step.LstUnit.Count; i++)
				{
					// Relies on the unit's indented text, whose lines end as the platform writes
					// them. Its second line must hold the name after a 15-character prefix and end
					// with a quote and a comma. A unit written on one line, or with a shorter
					// second line, throws here.
					string tem = (step.LstUnit[i].ToString().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None)[1].Remove(0, 15));
					// Strips the trailing quote and comma. Example: if the text left after the
					// prefix is RFUnit followed by a quote and a comma, removing the last two
					// characters leaves RFUnit.
					string temp = (tem.Remove(tem.Length-2,2));

					// These four chamber types get the full mapping, with separate classes for
					// each pressure and gas variant and for Magnet; every other chamber type uses
					// the shorter switch below.
					if (recipe.Header.ChamberType == JetChamber.VenusSE || recipe.Header.ChamberType == JetChamber.VenusDE || recipe.Header.ChamberType == JetChamber.Kepler2300 || recipe.Header.ChamberType == JetChamber.JetPM1)
					{
						{
							switch (temp)
							{
								case ("PressureModeUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<PressureByPressureModeUnit>(step.LstUnit[i].ToString()));
									break;

								case ("ControlPressureUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<Kepler2200PressureByPressureModeUnit>(step.LstUnit[i].ToString()));
									break;

								case ("TCPUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<TCPUnit>(step.LstUnit[i].ToString()));
									break;

								case ("RFUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<RFUnit>(step.LstUnit[i].ToString()));
									break;

								case ("BiasUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<BiasUnit>(step.LstUnit[i].ToString()));
									break;

								case ("GasControlUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<GasControlUnit>(step.LstUnit[i].ToString()));
									break;

								case ("ESCHVUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<ESCHVUnit>(step.LstUnit[i].ToString()));
									break;

								case ("ProcessKitUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<ProcessKitUnit>(step.LstUnit[i].ToString()));
									break;

								case ("HeliumPumpUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<HeliumPumpUnit>(step.LstUnit[i].ToString()));
									break;

								case ("HeaterUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<HeaterUnit>(step.LstUnit[i].ToString()));
									break;

								case ("RFBoxUnit"):
									fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<RFBoxUnit>(step.LstUnit[i].ToString()));
									break;
                                
                                case ("GasUnit"):
                                     fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<Kepler2200GasControlUnit>(step.LstUnit[i].ToString()));
                                     break;

                                case ("SEGasControlUnit"):
                                    fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<VenusSEGasControlUnit>(step.LstUnit[i].ToString()));
                                    break;
                                case ("DEGasControlUnit"):
                                    fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<VenusDEGasControlUnit>(step.LstUnit[i].ToString()));
                                    break;

                                case ("Magnet"):
                                    fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<MagnetUnit>(step.LstUnit[i].ToString()));
                                    break;
                            }
						}

					}
					
					else
					{
						// Other chambers read units with the Kepler2200 classes: both pressure
						// names become Kepler2200PressureByPressureModeUnit, and TCPUnit is read
						// as an RFUnit.
						switch (temp)
						{
							case ("ControlPressureUnit"):
							case ("PressureModeUnit"):
								fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<Kepler2200PressureByPressureModeUnit>(step.LstUnit[i].ToString()));
								break;


							case ("TCPUnit"):
							case ("RFUnit"):
								fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<RFUnit>(step.LstUnit[i].ToString()));
								break;

							case ("HeaterUnit"):
								fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<HeaterUnit>(step.LstUnit[i].ToString()));
								break;

							case ("RFBoxUnit"):
								fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<RFBoxUnit>(step.LstUnit[i].ToString()));
								break;

							case ("GasUnit"):
							fixData.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<Kepler2200GasControlUnit>(step.LstUnit[i].ToString()));
							break;
						}
					}
				}
				// Refills the same collection instance with the typed objects in their original
				// order, so observers of LstUnit see the change.
				step.LstUnit.Clear();
				fixData.ToList().ForEach(x => 
				{
					step.LstUnit.Add(x);
				});
			}

			return recipe;
		}

		/// <summary>
		/// Removes, from every unit in the JSON, each field whose name is a tolerance-marked
		/// property on any unit in Steps, leaving the non-tolerance view. Names are checked against
		/// all units in Steps, not the matching unit only, so a name marked as tolerance on one
		/// unit type is removed from every unit. Returns the edited JSON as indented text.
		/// </summary>
		public static string ShowEAPRecipe(string recipeContent, ObservableCollection<RecipeStep> Steps)
		{
			var recipeJson = Newtonsoft.Json.Linq.JObject.Parse(recipeContent);

			var stepList = recipeJson.SelectToken("Steps") as Newtonsoft.Json.Linq.JArray;

			if (stepList != null)
			{
				foreach (var item in stepList)
				{
					var unitList = item.SelectToken("LstUnit") as Newtonsoft.Json.Linq.JArray;

					// Removing a field name the unit lacks leaves the unit unchanged.
					foreach (Newtonsoft.Json.Linq.JObject unit in unitList)
					{
						for (int i = 0; i < Steps.Count; i++)
						{
							for (int j = 0; j < Steps[i].LstUnit.Count; j++)
							{
								foreach (var prop in Steps[i].LstUnit[j].GetType().GetProperties())
								{
									if (prop.GetCustomAttributes(typeof(Attributes.IsTolerance), true).Length != 0)
									{
										unit.Remove(prop.Name);
									}
								}
							}
						}
					}
				}
			}

			return recipeJson.ToString();
		}

		/// <summary>
		/// Mirror of ShowEAPRecipe: removes each field named after a property without IsTolerance
		/// on any unit in Steps. A name that is a plain property on any unit type is removed, even
		/// where another type marks it as tolerance; JSON fields matching no property of those
		/// units stay.
		/// </summary>
		public static string ShowToleranceRecipe(string recipeContent, ObservableCollection<RecipeStep> Steps)
		{
			var recipeJson = Newtonsoft.Json.Linq.JObject.Parse(recipeContent);

			var stepList = recipeJson.SelectToken("Steps") as Newtonsoft.Json.Linq.JArray;

			if (stepList != null)
			{
				foreach (var item in stepList)
				{
					var unitList = item.SelectToken("LstUnit") as Newtonsoft.Json.Linq.JArray;

					foreach (Newtonsoft.Json.Linq.JObject unit in unitList)
					{
						for (int i = 0; i < Steps.Count; i++)
						{
							for (int j = 0; j < Steps[i].LstUnit.Count; j++)
							{
								foreach (var prop in Steps[i].LstUnit[j].GetType().GetProperties())
								{
									if (prop.GetCustomAttributes(typeof(Attributes.IsTolerance), true).Length == 0)
									{
										unit.Remove(prop.Name);
									}
								}
							}
						}
					}
				}
			}

			return recipeJson.ToString();
		}

		/// <summary>
		/// Reports success without examining the recipe.
		/// </summary>
		public bool Validate()
		{
			return true;
		}

		/// <summary>
		/// Returns true without writing anything to recipeFile.
		/// </summary>
		public bool Save(string recipeFile)
		{
			return true;
		}
		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged for the given name only when a handler is attached; the Header
		/// and Steps setters call it after storing the new value.
		/// </summary>
		public void InvokePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion
	}
}
