/*
 * Computes a primer's melting temperature in degrees Celsius. CalculateTm trims, uppercases and
 * validates the sequence, then CountBasePairs fills per-instance counters of single bases and
 * adjacent pairs. Sequences with fewer than 14 adjacent pairs use the base-count rule in
 * BasePairTmCalculation. Longer ones use the nearest-neighbor sums from the table below in
 * NearestNeighborTmCalculation, corrected by PrimerAmount and SaltConcentration. The counters are
 * shared instance state rewritten on each call, so one instance can serve many sequences in turn
 * but not several at the same time.
 */
using System;

namespace Qualero.LineGene.Services.ExperimentEditHelpers
{
    class TmCalculator
    {
        /// <summary>
        /// Table entries hold an enthalpy (DeltaH) and an entropy (DeltaS) value.
        /// NearestNeighborTmCalculation reads them per counted adjacent pair, multiplies the DeltaH
        /// sum by 1000 and uses the DeltaS sum as is.
        /// </summary>
        private const double c_AATTDeltaH = 9.1;
        private const double c_AATTDeltaS = 24.0;
        private const double c_AATTDeltaG = 1.9; //not in use

        private const double c_ATTADeltaH = 8.6;
        private const double c_ATTADeltaS = 23.9;
        private const double c_ATTADeltaG = 1.5; //not in use

        private const double c_ACTGDeltaH = 6.6;
        private const double c_ACTGDeltaS = 17.3;
        private const double c_ACTGDeltaG = 1.3; //not in use

        private const double c_AGTCDeltaH = 7.8;
        private const double c_AGTCDeltaS = 20.8;
        private const double c_AGTCDeltaG = 1.6; //not in use

        private const double c_TAATDeltaH = 6.0;
        private const double c_TAATDeltaS = 16.9;
        private const double c_TAATDeltaG = 0.9; //not in use

        /// <summary>
        /// Never read: TT pairs use the AATT entries, which hold the same values.
        /// </summary>
        private const double c_TTAADeltaH = 9.1;
        private const double c_TTAADeltaS = 24.0;
        private const double c_TTAADeltaG = 1.9; //not in use

        private const double c_TCAGDeltaH = 5.6;
        private const double c_TCAGDeltaS = 13.5;
        private const double c_TCAGDeltaG = 1.6; //not in use

        private const double c_TGACDeltaH = 5.9;
        private const double c_TGACDeltaS = 12.9;
        private const double c_TGACDeltaG = 1.9; //not in use

        private const double c_CAGTDeltaH = 5.8;
        private const double c_CAGTDeltaS = 12.9;
        private const double c_CAGTDeltaG = 1.9; //not in use

        /// <summary>
        /// Never read: CT pairs use the AGTC entries, which hold the same values.
        /// </summary>
        private const double c_CTGADeltaH = 7.8;
        private const double c_CTGADeltaS = 20.8;
        private const double c_CTGADeltaG = 1.6; //not in use

        private const double c_CCGGDeltaH = 11.0;
        private const double c_CCGGDeltaS = 26.6;
        private const double c_CCGGDeltaG = 3.1; //not in use

        private const double c_CGGCDeltaH = 11.9;
        private const double c_CGGCDeltaS = 27.8;
        private const double c_CGGCDeltaG = 3.6; //not in use

        private const double c_GACTDeltaH = 5.6;
        private const double c_GACTDeltaS = 13.5;
        private const double c_GACTDeltaG = 1.6; //not in use

        private const double c_GTCADeltaH = 6.5;
        private const double c_GTCADeltaS = 17.3;
        private const double c_GTCADeltaG = 1.3; //not in use

        private const double c_GCCGDeltaH = 11.1;
        private const double c_GCCGDeltaS = 26.7;
        private const double c_GCCGDeltaG = 3.1; //not in use

        /// <summary>
        /// Never read: GG pairs use the CCGG entries, which hold the same values.
        /// </summary>
        private const double c_GGCCDeltaH = 11.0;
        private const double c_GGCCDeltaS = 26.6;
        private const double c_GGCCDeltaG = 3.1; //not in use

        /// <summary>
        /// Only these four uppercase letters are counted or accepted; CalculateTm uppercases the
        /// input before checking it.
        /// </summary>
        private const char c_AChar = 'A';
        private const char c_CChar = 'C';
        private const char c_GChar = 'G';
        private const char c_TChar = 'T';

        /// <summary>
        /// Defaults for SaltConcentration and PrimerAmount; the formula scales them by 0.001 and
        /// 1e-10 respectively.
        /// </summary>
        private const double c_StartingSaltValue = 50;
        private const double c_StartingPrimerValue = 500;
        private const double c_gasLawConst = 1.9872; //every Mole of gas constitutes 1.98 calories of energy
        private const int c_BasePairCountForSimpleCalc = 14; //threshold for simple calculation method (n < 14)

        /// <summary>
        /// Counts of each adjacent pair, named by its two letters in reading order.
        /// </summary>
        private int m_AA;
        private int m_AT;
        private int m_AC;
        private int m_AG;
        private int m_TA;
        private int m_TT;
        private int m_TC;
        private int m_TG;
        private int m_CA;
        private int m_CT;
        private int m_CC;
        private int m_CG;
        private int m_GA;
        private int m_GT;
        private int m_GC;
        private int m_GG;
        /// <summary>
        /// Single-base counts, used by the simple rule and by the G/C check in CalculateTm.
        /// </summary>
        private int m_A;
        private int m_T;
        private int m_C;
        private int m_G;

        /// <summary>
        /// These can be changed between calls; they only affect the nearest-neighbor path.
        /// </summary>
        public double SaltConcentration { get; set; }
        public double PrimerAmount { get; set; }

        public TmCalculator()
        {
            InitCountingValues();
            PrimerAmount = c_StartingPrimerValue;
            SaltConcentration = c_StartingSaltValue;
        }

        private void InitCountingValues()
        {
            m_AA = 0;
            m_AT = 0;
            m_AC = 0;
            m_AG = 0;
            m_TA = 0;
            m_TT = 0;
            m_TC = 0;
            m_TG = 0;
            m_CA = 0;
            m_CT = 0;
            m_CC = 0;
            m_CG = 0;
            m_GA = 0;
            m_GT = 0;
            m_GC = 0;
            m_GG = 0;
            m_A = 0;
            m_T = 0;
            m_C = 0;
            m_G = 0;
        }

        /// <summary>
        /// Every letter adds to its single-base counter and, when followed by another A, C, G or T,
        /// to that pair's counter, so a valid sequence of n bases yields n - 1 pairs. Example: 14
        /// bases give 13 pairs, below 14, so the simple rule applies; 15 bases give 14 pairs, so it
        /// does not.
        /// </summary>
        private bool CountBasePairs(string dnaString)
        {
            // Resetting first keeps counts from an earlier sequence out of this one.
            InitCountingValues();
            //trim extra spaces
            dnaString = dnaString.Trim();
            //Initialize the count value and the loop counter
            int count = 0;

            //Take the entire passed string and start to analyze it
            char[] stringCharArray = dnaString.ToCharArray();
            for (int loopCount = 0; loopCount < stringCharArray.Length; loopCount++)
            {
                //Set the current character in the string to the outer switch statment.  
                //Determine the next character in the string to be used in the inner switch statement.
                char currChar = stringCharArray[loopCount];
                char nextChar;
                // The last letter gets the sentinel 'Z', which matches no inner case, so it adds
                // only to its single-base counter.
                if (loopCount == stringCharArray.Length - 1)
                {
                    //If there are no more characters in the string, assign a default character.
                    nextChar = 'Z';
                }
                else
                {
                    //If there are characters remaining in the string, assign the next character in the string to the nextChar.
                    nextChar = stringCharArray[loopCount + 1];
                }

                // Letters other than A, C, G and T match no case and are skipped; CalculateTm has
                // already rejected them.
                switch (currChar)
                {
                    case c_AChar:
                        switch (nextChar)
                        {
                            case c_AChar:
                                m_AA += 1;
                                count += 1;
                                break;
                            case c_TChar:
                                m_AT += 1;
                                count += 1;
                                break;
                            case c_CChar:
                                m_AC += 1;
                                count += 1;
                                break;
                            case c_GChar:
                                m_AG += 1;
                                count += 1;
                                break;
                        }
                        m_A += 1;
                        break;
                    case c_TChar:
                        switch (nextChar)
                        {
                            case c_AChar:
                                m_TA += 1;
                                count += 1;
                                break;
                            case c_TChar:
                                m_TT += 1;
                                count += 1;
                                break;
                            case c_CChar:
                                m_TC += 1;
                                count += 1;
                                break;
                            case c_GChar:
                                m_TG += 1;
                                count += 1;
                                break;
                        }
                        m_T += 1;
                        break;
                    case c_CChar:
                        switch (nextChar)
                        {
                            case c_AChar:
                                m_CA += 1;
                                count += 1;
                                break;
                            case c_TChar:
                                m_CT += 1;
                                count += 1;
                                break;
                            case c_CChar:
                                m_CC += 1;
                                count += 1;
                                break;
                            case c_GChar:
                                m_CG += 1;
                                count += 1;
                                break;
                        }
                        m_C += 1;
                        break;
                    case c_GChar:
                        switch (nextChar)
                        {
                            case c_AChar:
                                m_GA += 1;
                                count += 1;
                                break;
                            case c_TChar:
                                m_GT += 1;
                                count += 1;
                                break;
                            case c_CChar:
                                m_GC += 1;
                                count += 1;
                                break;
                            case c_GChar:
                                m_GG += 1;
                                count += 1;
                                break;
                        }
                        m_G += 1;
                        break;
                }
            }
            return (count < c_BasePairCountForSimpleCalc);
        }

        /// <summary>
        /// Case-sensitive: lowercase letters, spaces and digits all fail. An empty string has
        /// nothing to reject and passes.
        /// </summary>
        public static bool ValidateDNAString(string dnaString)
        {
            //Take the entire passed string and start to analyze it
            char[] stringCharArray = dnaString.ToCharArray();
            foreach (char c in stringCharArray)
            {
                if (c != c_AChar && c != c_CChar && c != c_GChar && c != c_TChar)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the melting temperature, or throws ApplicationException with a localized message
        /// for empty input, letters outside A, C, G and T, or a long sequence with no G or C.
        /// </summary>
        public double CalculateTm(string dnaString)
        {
            if (string.IsNullOrEmpty(dnaString))
            {
                throw new ApplicationException(TaCalculator.GetErrorMessage("NothingToCalculate"));
            }
            //trim extra spaces
            dnaString = dnaString.Trim();
            //validate input string and make sure all characters valid
            dnaString = dnaString.ToUpper();
            // Trimming and uppercasing happen before validation, so " acgt " is accepted while
            // inner spaces are rejected. A string of only spaces passes the empty check, becomes
            // empty here, and yields 0 from the simple rule.
            if (!ValidateDNAString(dnaString))
            {
                throw new ApplicationException(TaCalculator.GetErrorMessage("InvalidDNAString"));
            }

            bool simpleCalc = CountBasePairs(dnaString);
            // The G/C requirement applies only to the nearest-neighbor path; short primers made
            // only of A and T are accepted.
            if (!simpleCalc && m_G == 0 && m_C == 0)
            {
                throw new ApplicationException(TaCalculator.GetErrorMessage("AtLeastOneGCMustBePresent"));
            }
            double meltingTemp;
            if (simpleCalc)
            {
                meltingTemp = BasePairTmCalculation();
            }
            else
            {
                meltingTemp = NearestNeighborTmCalculation();
            }
            return meltingTemp;
        }

        /// <summary>
        /// Two degrees per A or T and four per G or C. Example: ACGTACGT has four A/T and four G/C,
        /// giving 8 + 16 = 24.
        /// </summary>
        private double BasePairTmCalculation()
        {
            return (2 * (double)(m_A + m_T) + 4 * (double)(m_G + m_C));
        }

        private double NearestNeighborTmCalculation()
        {
            // With the default 500 this is 5e-8, and ln(1/5e-8) is about 16.81, so the
            // gas-constant term adds about 33.4 to the entropy sum.
            double dNTPConcAdjustment = PrimerAmount * 0.0000000001;
            // With the default 50 this is 0.05, giving a salt term of 16.6 × log10(0.05), about
            // -21.6 degrees.
            double saltConcAdjustment = SaltConcentration * 0.001;
            // TT, CT and GG reuse the AATT, AGTC and CCGG entries. The dS sum below uses the same
            // mapping, with its terms listed in a different order.
            double dH = ((double)m_AA * c_AATTDeltaH +
                       (double)m_AT * c_ATTADeltaH +
                       (double)m_AC * c_ACTGDeltaH +
                       (double)m_AG * c_AGTCDeltaH +
                       (double)m_TA * c_TAATDeltaH +
                       (double)m_TC * c_TCAGDeltaH +
                       (double)m_TT * c_AATTDeltaH +
                       (double)m_TG * c_TGACDeltaH +
                       (double)m_CA * c_CAGTDeltaH +
                       (double)m_CT * c_AGTCDeltaH +
                       (double)m_CC * c_CCGGDeltaH +
                       (double)m_CG * c_CGGCDeltaH +
                       (double)m_GA * c_GACTDeltaH +
                       (double)m_GC * c_GCCGDeltaH +
                       (double)m_GT * c_GTCADeltaH +
                       (double)m_GG * c_CCGGDeltaH);


            double dS = (double)m_AA * c_AATTDeltaS +
                      (double)m_AT * c_ATTADeltaS +
                      (double)m_AC * c_ACTGDeltaS +
                      (double)m_AG * c_AGTCDeltaS +
                      (double)m_TA * c_TAATDeltaS +
                      (double)m_TT * c_AATTDeltaS +
                      (double)m_TC * c_TCAGDeltaS +
                      (double)m_TG * c_TGACDeltaS +
                      (double)m_CA * c_CAGTDeltaS +
                      (double)m_CT * c_AGTCDeltaS +
                      (double)m_CG * c_CGGCDeltaS +
                      (double)m_CC * c_CCGGDeltaS +
                      (double)m_GA * c_GACTDeltaS +
                      (double)m_GC * c_GCCGDeltaS +
                      (double)m_GT * c_GTCADeltaS +
                      (double)m_GG * c_CCGGDeltaS;

            // With no adjacent pairs counted the sum is zero, so NaN is returned instead of
            // dividing; TaCalculator treats NaN as a missing value.
            if (dS.Equals(0)) return Double.NaN; // avoid DevideException

            // The division gives kelvin, subtracting 273.15 converts to Celsius, and the last term
            // corrects for salt. Example with the defaults: dH 120 and dS 320 give 115000 / 353.4
            // ≈ 325.4, then 52.3 after conversion and about 30.7 after the salt term.
            double calcTemp = (dH - 5) * 1000 / (dS + c_gasLawConst * Math.Log(1 / dNTPConcAdjustment)) - 273.15 + 16.6 * (Math.Log(saltConcAdjustment) / Math.Log(10));
            return calcTemp;
        }
    }
}
