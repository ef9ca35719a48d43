using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MoreLinq;

namespace Evolutions {

	/// <summary>
	/// An Evolution controller class
	/// </summary>
	[Serializable]
	public class Evolution {

		/// <summary>
		/// The instances that hold the assigned properties
		/// </summary>
		List<object> Instances = new List<object>();

		/// <summary>
		/// The property list
		/// </summary>
		List<PropertyInfo> properties = new List<PropertyInfo>();

		/// <summary>
		/// A list of raw pointers
		/// </summary>
		List<IntPtr> pointers = new List<IntPtr>();
		/// <summary>
		/// The types of the raw pointers
		/// </summary>
		List<Type> pointertypes = new List<Type>();

		/// <summary>
		/// An Arraylist for holding any IList class
		/// </summary>
		ArrayList lists = new ArrayList();
		/// <summary>
		/// The list of the added list types
		/// </summary>
		List<Type> listtypes = new List<Type>();
		/// <summary>
		/// The assigned genome
		/// </summary>
		List<double> _genome = new List<double>();

		/// <summary>
		/// The assgined genome
		/// </summary>
		List<double> genome {
			get { return _genome; }
			// Assigning the genome immediately writes its values into every registered property,
			// list and pointer.
			set {
				_genome = value;
				applygenome();
			}
		}

		/// <summary>
		/// The population
		/// </summary>
		List<Genes> Population = new List<Genes>();

		/// <summary>
		/// Adds a genes to the population
		/// </summary>
		/// <param name="toadd">The gene to add</param>
		void addgene(Genes toadd) {
			// The first two entries are only deduplicated and sorted; from then on the loops below
			// insert in order.
			if (Population.Count < 2) {
				Population.Add(toadd);
				// Entries with an equal score are dropped, keeping the first one seen.
				Population = MoreEnumerable.DistinctBy(Population, x => x.fitness).ToList();
				if (Properties.MinorMax == EvolutionMode.Maximize) {
					// Ordered so the best score is always last: ascending when maximizing,
					// descending when minimizing.
					Population = Population.OrderBy(x => x.fitness).ToList();
				}

				if (Properties.MinorMax == EvolutionMode.Minimize) {
					Population = Population.OrderByDescending(x => x.fitness).ToList();
				}

				return;
			}

			if (Properties.MinorMax == EvolutionMode.Maximize) {

				// A new best is appended at the end, which the rest of the class reads as the best
				// genome.
				if (Population.Last().fitness < toadd.fitness) {
					Population.Add(toadd);
				}

				for (int i = 0; i < Population.Count - 1; i++) {
					if (Population[i].fitness < toadd.fitness && Population[i + 1].fitness > toadd.fitness) {
						Population.Insert(i + 1, toadd);
						break;
					}
				}


			}

			if (Properties.MinorMax == EvolutionMode.Minimize) {

				if (Population.Last().fitness > toadd.fitness) {
					Population.Add(toadd);
				}

				for (int i = 0; i < Population.Count - 1; i++) {
					if (Population[i].fitness > toadd.fitness && Population[i + 1].fitness < toadd.fitness) {
						Population.Insert(i + 1, toadd);
						break;
					}
				}
			}
			// The population is capped by dropping index 0, the worst entry under the sort order.
			if (Population.Count > Properties.PopulationSize) {
				Population.RemoveAt(0);
			}

		}

		/// <summary>
		/// Starts a new population training session
		/// </summary>
		public void StartTraining() {
			Continue = true;
			start = null;
			gen = 0;
		}

		/// <summary>
		/// Stops the current population training session and assigns the variables to the best fitting genome
		/// </summary>
		public void StopTraining() {
			_continue = false;
			// Writes the best stored genome, if any was scored, back into the caller's variables.
			if (Population.Count > 0)
				genome = Population.Last().genome;
		}

		/// <summary>
		/// An integer for keping track of unsuccessful attempts at increasing fitness
		/// </summary>
		int noimprove = 0;

		/// <summary>
		/// Getter and setter for the evolution fitness
		/// </summary>
		public double Fitness {
			get {
				if (Population.Count == 0)
					return double.NaN;
				return Population.Last().fitness;
			}
			set {
				if (!Continue)
					return;
				// The duration reported to the event runs from the first score received after a
				// start.
				if(!start.HasValue)
					start = DateTime.Now;

				// The reported score belongs to the genome currently applied to the variables.
				addgene(new Genes(genome, value));

				gen++;

				if (Properties.MinorMax == EvolutionMode.Maximize) {
					// Fitness now reads the best entry, so a reported score below it counts as a
					// generation without improvement.
					if (Fitness > value)
						noimprove++;
					else noimprove = 0;
				}

				if (Properties.MinorMax == EvolutionMode.Minimize) {
					if (Fitness < value)
						noimprove++;
					else noimprove = 0;
				}

				// After more than 10 stalled generations the step count grows by one, so Tau
				// shrinks; with a range of 1000 and 20 steps, Tau goes from 50 to about 47.6.
				if (noimprove > 10 && Properties.Selfadapting && Properties.Tausteps < 300) {
					Properties.Tausteps++;
					noimprove = 0;
				}

				// Once steps reach 300 and more than 15 generations stall, the caller is asked
				// whether to go on.
				if (noimprove > 15 && Properties.Tausteps >= 300) {
					bool cont = false;

					if (OptimumReached != null) {
						EvolutionEventArgs args = new EvolutionEventArgs(gen, DateTime.Now - start.Value);
						args.Fitness = Fitness;
						OptimumReached(this, args, ref cont);
						if (args.Hardreset) {
							Population.Clear();
							// A hard reset clears the population and zeroes every variable before
							// a new session starts.
							genome = genome.Select(x => x = 0).ToList();
							StartTraining();
						}
						// Without a handler, cont stays false and Continue is not changed, so
						// evolution keeps running.
						Continue = cont;
					}
					if (cont) {
						// Continuing resets the step count to 1, so Tau becomes the whole range
						// and the search widens again.
						Properties.Tausteps = 1;
					}
					noimprove = 0;
					return;
				}

				// Every offspring starts from a copy of the best genome, so the stored best is
				// never mutated in place.
				Genes parent = Population.Last().Reproduce();

				//Probability to marry with the second best genome
				if (SafeRandom.Percent(20) && Population.Count > 2) {
					genome = parent.Marry(Population[Population.Count - 2]).genome;
					return;
				}
				//Probability to mutate
				if (SafeRandom.Percent(80)) {
					genome = parent.Mutate(Properties.Mutationrate, Properties).genome;
					return;
				}

				//probability to marry with a random genome
				if (SafeRandom.Percent(20) && Population.Count > 2) {
					// The partner index lies in [0, Count - 2), which leaves out the two best
					// entries.
					genome = parent.Marry(Population[(int) SafeRandom.Between(0, Population.Count - 2)]).genome;
					return;

				}

				//otherwise replace the genome with random values
				genome = parent.Mutate(100, Properties).genome;
			}

		}


		/// <summary>
		/// Applies the genome to the assigned variables
		/// </summary>
		private void applygenome() {
			// Genes are read in a fixed order: properties, then list items, then pointers;
			// registration must produce the same layout.
			int genomeindex = 0;

			for (int i = 0; i < Instances.Count; i++) {
				setvar(i, genome[genomeindex]);
				genomeindex++;
			}

			for (int i = 0; i < lists.Count; i++) {
				// Counts are read at apply time, so a list whose size changed since it was added
				// shifts every later gene.
				int count = (lists[i] as IList).Count;
				for (int j = 0; j < count; j++) {
					setvar(i, j, genome[genomeindex]);
					genomeindex++;
				}
			}

			for (int i = 0; i < pointers.Count; i++) {
				setvar(pointers[i], pointertypes[i], genome[genomeindex]);
				genomeindex++;
			}
		}

		/// <summary>
		/// Adds a new variable to the total genome
		/// </summary>
		/// <param name="count">How much new variables to add</param>
		private void addvar(int count) {
			// New variables start at zero in the genome.
			genome.AddRange(new double[count].ToList());
		}

		/// <summary>
		/// Sets a raw pointer
		/// <para/>Will convert the genome to the correct value.
		/// </summary>
		/// <param name="ptr">The unmanaged pointer to write to</param>
		/// <param name="typ">The type of the pointer to write</param>
		/// <param name="val">The double value to write</param>
		private void setvar(IntPtr ptr, Type typ, double val) {
			// Convert.ChangeType rounds to the nearest integer for int targets; for example 2.5
			// becomes 2.
			dynamic conv = Convert.ChangeType(val, typ);

			if (typ == typeof(bool)) {
				//because the value that should be stored by a boolean is either 0 or 1 we aproximate to see wether the value should be true or false
				if (val > (Properties.Globalmax + Properties.Globalmin) / 2) {
					conv = true;
				} else {
					conv = false;
				}
			}

			// The value is written with the managed layout of its boxed type.
			Marshal.StructureToPtr(conv, ptr, true);
		}

		/// <summary>
		/// Sets a value in a list
		/// </summary>
		/// <param name="list">The list to write the value to</param>
		/// <param name="index">What index</param>
		/// <param name="val">What value</param>
		private void setvar(int list, int index, double val) {
			dynamic conv = Convert.ChangeType(val, listtypes[list]);

			if (listtypes[list] == typeof(bool)) {
				//because the value that should be stored by a boolean is either 0 or 1 we aproximate to see wether the value should be true or false
				if (val > (Properties.Globalmax + Properties.Globalmin) / 2) {
					conv = true;
				} else {
					conv = false;
				}
			}

			dynamic lis = lists[list];
			lis[index] = conv;
		}


		/// <summary>
		/// Applies a property to the type variables that have been assigned
		/// </summary>
		/// <param name="instance">The instance to aproximate</param>
		/// <param name="val">The value to write to the property</param>
		private void setvar(int instance, double val) {
			dynamic conv = Convert.ChangeType(val, properties[instance].PropertyType);

			if (properties[instance].PropertyType == typeof(bool)) {
				//because the value that should be stored by a boolean is either 0 or 1 we aproximate to see wether the value should be true or false
				if (val > (Properties.Globalmax + Properties.Globalmin) / 2) {
					conv = true;
				} else {
					conv = false;
				}
			}

			properties[instance].SetValue(Instances[instance], conv);
		}

		/// <summary>
		/// Checks if the type is a valid evolution type (an integer, a floating point or a boolean)
		/// </summary>
		/// <param name="check">The type to check</param>
		/// <returns>True if the type can be evolved</returns>
		private bool checktype(Type check) {
			// Only bool, int, float and double are accepted, matching the conversions done in
			// setvar.
			switch (Type.GetTypeCode(check)) {
				case TypeCode.Boolean:
				case TypeCode.Int32:
				case TypeCode.Single:
				case TypeCode.Double: {
					return true;
				}
				default:
					return false;
			}
		}

		/// <summary>
		/// Delegate on the argument list for the success a single evolution
		/// </summary>
		/// <param name="Evo">The object sender</param>
		/// <param name="Arg">The eventargs</param>
		/// <param name="Continue">a boolean can be written for the future behaviour of the population</param>
		public delegate void Saturated(Evolution Evo, EvolutionEventArgs Arg, ref bool Continue);

		/// <summary>
		/// Event on success a single evolution
		/// </summary>
		public event Saturated OptimumReached;

		/// <summary>
		/// Creates a new instanceof an Evolution class, to mutate sets of variables to minimize or maximize a given fitness.
		/// </summary>
		/// <param name="mode">Whether the fitness should be maximized or minimized</param>
		public Evolution(EvolutionMode mode = EvolutionMode.Maximize) {
			// The mode lives in Properties, so it can be changed later through that field.
			Properties.MinorMax = mode;
			Continue = true;
		}

		/// <summary>
		/// Adds a set of variables to the evolution class.
		/// </summary>
		/// <param name="Variables">The list of variables to add</param>
		public void AddVariables(List<int> Variables) {
			// The list is kept by reference, so evolved values are written straight back into the
			// caller's list.
			lists.Add(Variables);
			listtypes.Add(typeof(int));
			addvar(Variables.Count);
		}
		/// <summary>
		/// Adds a set of variables to the evolution class.
		/// </summary>
		/// <param name="Variables">The list of variables to add</param>
		public void AddVariables(List<double> Variables) {
			lists.Add(Variables);
			listtypes.Add(typeof(double));
			addvar(Variables.Count);
		}
		/// <summary>
		/// Adds a set of variables to the evolution class.
		/// </summary>
		/// <param name="Variables">The list of variables to add</param>
		public void AddVariables(List<float> Variables) {
			lists.Add(Variables);
			listtypes.Add(typeof(float));
			addvar(Variables.Count);
		}
		/// <summary>
		/// Adds a set of variables to the evolution class.
		/// </summary>
		/// <param name="Variables">The list of variables to add</param>
		public void AddVariables(List<bool> Variables) {
			lists.Add(Variables);
			listtypes.Add(typeof(bool));
			addvar(Variables.Count);
		}

		/// <summary>
		/// Adds a property to the evolution class.
		/// <para/>Note: only numeric properties are accepted.
		/// </summary>
		/// <param name="ClassInstance">The instance of the object that contains the property</param>
		/// <param name="PropertyName">The name of the property as a string</param>
		public void AddProperty(object ClassInstance, string PropertyName) {
			// Public instance properties are found by exact name only.
			PropertyInfo property = ClassInstance.GetType().GetProperty(PropertyName);

			if (property == null)
				throw new Exception("Cannot find " + PropertyName);

			if (!property.CanWrite)
				throw new Exception(PropertyName + " must have a public setter");

			if (!checktype(property.PropertyType))
				throw new Exception(PropertyName + " is not a numeric type");

			properties.Add(property);
			Instances.Add(ClassInstance);
			addvar(1);
		}

		/// <summary>
		/// Whether the population is still evolving.
		/// <para/>It turns false when the optimum is reached and the event handler does not ask to continue.
		/// </summary>
		public bool Continue {
			get {
				return _continue;
			}
			private set {
				_continue = value;

				// Setting this to false also applies the best genome to the variables.
				if (!value)
					StopTraining();
			}
		}

		/// <summary>
		/// The internal variable for continueing the evolution.
		/// </summary>
		bool _continue;

		/// <summary>
		/// Contains the start time
		/// </summary>
		DateTime? start = null;

		/// <summary>
		/// How many generations the evolution has experienced.
		/// </summary>
		int gen = 0;

		/// <summary>
		/// Contains the class properties
		/// </summary>
		public EvolutionProperties Properties = new EvolutionProperties();

		/// <summary>
		/// Class propertie helper class
		/// </summary>
		public class EvolutionProperties {

			/// <summary>
			/// The maximum amount of genomes kept in the population.
			/// </summary>
			public int PopulationSize = 100;
			/// <summary>
			/// These are the amount of steps a variables gets from the minimum amount to the maximum amount.
			/// <para/>Defaults to 20.
			/// <para/>Selfadapting is enabled by default.
			/// </summary>
			public int Tausteps = 20;

			/// <summary>
			/// The Tau is defined as the range between the minimum and the maximum divided by the amount of steps
			/// </summary>
			public double Tau {
				// With the default range of 1000 and 20 steps, Tau is 50.
				get { return (Globalmax - Globalmin) / Tausteps; }
				// Setting Tau truncates to whole steps; a Tau of 300 gives 3 steps.
				set { Tausteps = (int)((Globalmax - Globalmin) / value); }
			}
			/// <summary>
			/// The minimum amount the variables should be cut off
			/// </summary>
			public double Globalmin = -500;

			/// <summary>
			/// The maximum amount the variables should be cut off
			/// </summary>
			public double Globalmax = 500;

			/// <summary>
			/// If the evolution should adapt when the amount of steps insufficient for eveloution.
			/// <para/>Defaults to true.
			/// </summary>
			public bool Selfadapting = true;

			/// <summary>
			/// The rate (in %) that genes mutate.
			/// <para/>Defaults to 50.
			/// </summary>
			public double Mutationrate = 50;

			/// <summary>
			/// Is it a minimizing or maximizing function
			/// </summary>
			public EvolutionMode MinorMax;

			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			public override bool Equals(object obj) {
				return base.Equals(obj);
			}

			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			public override int GetHashCode() {
				return base.GetHashCode();
			}

			[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			public override string ToString() {
				return base.ToString();
			}
		}


	}

	/// <summary>
	/// When should the evolution seek to minimize or maximize its' fitness
	/// </summary>
	public enum EvolutionMode {
		Maximize,
		Minimize
	}

	/// <summary>
	/// Event arguments for an evolution
	/// </summary>
	[Serializable]
	public class EvolutionEventArgs {

		/// <summary>
		/// Creates a new instance of the evolution eventargs class.
		/// <para/>This class is not meant to be used by the users.
		/// </summary>
		/// <param name="gen">Current generation</param>
		/// <param name="dur">Current duration</param>
		public EvolutionEventArgs(int gen, TimeSpan dur) {
			Generation = gen;
			Duration = dur;
		}

		/// <summary>
		/// Should the training be restarted
		/// </summary>
		public bool Hardreset { get; set; }

		/// <summary>
		/// How many generations have passed
		/// </summary>
		public int Generation;

		/// <summary>
		/// How long has the training been going on
		/// </summary>
		public TimeSpan Duration;

		/// <summary>
		/// How is the best evolution doing at the moment
		/// </summary>
		public double Fitness;

	}

}
