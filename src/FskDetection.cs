/*
 * Decodes characters from a frequency-shift keyed signal held in 16-bit samples, which come from a
 * WAV file's data chunk, a raw file, or an array passed in directly. Each sample goes through
 * ProcessSample, which tracks silence, and then into FSKPh1, which gates the state machine in
 * FSKPh2StateProcess. That state machine calls FSKPh3BaudFunc on every sample, and FSKPh3BaudFunc
 * sorts each baud into mark, space or none from the direction of the steps between samples. The
 * states require an alternating run, then a run of marks, then a start bit, and only after that
 * collect 8-bit bytes, writing selected bytes as printable characters into a fixed buffer. All
 * per-run state lives in one FSKChannel that RunFsk replaces before each run.
 */
using System;
using System.IO;
using System.Text;

namespace CalreVio
{
    public class FskDetection
    {
        /// <summary>
        /// Capacity of _result. CapChar stops storing at this count, and CopyResult hands back at
        /// most one less, 4095 characters.
        /// </summary>
        private const int MAXRESULT = 4096;
        /// <summary>
        /// Holds all decoder state for one run. FSKZeroing replaces it with a fresh instance, so
        /// nothing carries over between detections.
        /// </summary>
        private FSKChannel _ch = new FSKChannel();

        private int _baud = 0;
        /// <summary>
        /// Output buffer filled only through CapChar. _resultLen counts the characters stored and
        /// is reset to zero at the start of each run.
        /// </summary>
        private readonly char[] _result = new char[MAXRESULT];
        private int _resultLen = 0;

        /// <summary>
        /// Single-bit masks used in two ways. Pairs of them record the direction of each of the
        /// five steps in ExtractedData, and in FskCollectDataState_ bmpBit1 to bmpBit10 serve as a
        /// one-hot cursor over the bauds of a byte frame.
        /// </summary>
        const int
            bmpBit1 = 0x0001,
            bmpBit2 = 0x0002,
            bmpBit3 = 0x0004,
            bmpBit4 = 0x0008,
            bmpBit5 = 0x0010,
            bmpBit6 = 0x0020,
            bmpBit7 = 0x0040,
            bmpBit8 = 0x0080,
            bmpBit9 = 0x0100,
            bmpBit10 = 0x0200;

        /// <summary>
        /// State numbers for FSK_State, and the three values a baud can take in CurrentBaud and
        /// LastBaud. The two groups overlap numerically but are only compared within their own
        /// group.
        /// </summary>
        const int
            SilenceState_ = 0,
            FskRemoveTransient_ = 1,
            FskMarkSpaceMagitudeDiffrenceState_ = 2,
            FskMarkSpaceState_ = 3,
            FskSequenceMarkState_ = 4,
            Fsk_Wait_for_SequenceMarkState_ = 5,
            FskCollectDataWaitForStartBitState_ = 6,
            FskCollectDataState_ = 7,
            Wait_for_SilenceState_ = 8,
            Space_ = 0,
            Mark_ = 1,
            None_ = 2;

        /// <summary>
        /// A sample whose magnitude exceeds this starts detection from silence. The same value also
        /// caps SilenceCntr.
        /// </summary>
        const int FSK_Start_Level = 1000;
        /// <summary>
        /// Smallest change between consecutive samples, in sample units, that counts as a rising or
        /// falling step; anything smaller is recorded as flat.
        /// </summary>
        const int FSK_equal_Samples_Dif = 500;

        /// <summary>
        /// Set by ProcessSample before each FSKPh1 call and read by every phase for that sample.
        /// </summary>
        private int _currentSample, _absCurrentSample;

        private void CapChar(int v)
        {
            // Characters below space become '*' and those above '~' become '#', so the result
            // holds only printable ASCII.
            if (v < 0x20) v = 0x2a;
            else if (v > 0x7e) v = 0x23;
            // Characters past the buffer's capacity are dropped without notice.
            if (_resultLen < MAXRESULT) _result[_resultLen++] = (char)v;
        }

        private void PrintFSK(int fskNumber)
        {
            // Each printed byte passes through CapChar, so an out-of-range byte still takes one
            // position in the result.
            CapChar(fskNumber);
        }

        private void PrintFSKDateTime(int value)
        {
        }

        private void FreeNumberFunc(int subject)
        {
        }

        private void FSKZeroing()
        {
            // A new channel zeroes every field, which also puts FSK_State back to SilenceState_
            // and SilenceCntr to zero.
            _ch = new FSKChannel();
            // Baud slots are numbered 1 to 20; slot 0 matches no case in FSKPh3BaudFunc.
            _ch.Fsk_Twenty = 1;
        }

        /// <summary>
        /// Returns false when the file can't be read, is empty, exceeds the cap, or is a WAV
        /// without a reachable data chunk. On true, samples is null only when the WAV data chunk is
        /// empty.
        /// </summary>
        private static bool ReadSamples(string path, out short[] samples)
        {
            samples = null;
            byte[] b;
            try
            {
                // Any exception from the read, such as a missing file or denied access, becomes a
                // plain false.
                b = File.ReadAllBytes(path);
            }
            catch
            {
                return false;
            }
            long fileSize = b.Length;
            if (fileSize <= 0) return false;
            if (fileSize > 536870912) return false; // 512 MB cap

            // RIFF/WAV detection: bytes 'R','I','F','F' at 0..3 and 'W','A','V','E' at 8..11
            bool isWav = fileSize >= 12 &&
                         b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
                         b[8] == 0x57 && b[9] == 0x41 && b[10] == 0x56 && b[11] == 0x45;

            if (isWav)
            {
                // Chunks start after the 12-byte RIFF header. Each one has a four-character id and
                // a 32-bit size, and the walk stops at the first chunk named data.
                long pos = 12;
                long dataOff = -1;
                long dataSize = 0;
                while (pos + 8 <= fileSize)
                {
                    string cid = Encoding.ASCII.GetString(b, (int)pos, 4);
                    // The size is assembled byte by byte as little-endian, so it reads the same on
                    // any platform.
                    uint cs = (uint)b[pos + 4] | ((uint)b[pos + 5] << 8) |
                              ((uint)b[pos + 6] << 16) | ((uint)b[pos + 7] << 24);
                    if (cid == "data")
                    {
                        dataOff = pos + 8;
                        dataSize = cs;
                        break;
                    }
                    // A chunk that claims more bytes than remain ends the walk before any data
                    // chunk is found, which fails the read.
                    if (cs > fileSize - pos - 8) break;
                    // Chunk bodies are padded to even length. For example, a chunk of size 17
                    // advances pos by 8 + 17 + 1 = 26 bytes.
                    pos += 8 + cs + (cs & 1u);
                }
                if (dataOff < 0) return false;
                long avail = fileSize - dataOff;
                // A data size larger than the rest of the file is cut back to what is present, so
                // a truncated WAV still decodes.
                if (dataSize > avail) dataSize = avail;
                if (dataSize < 0) dataSize = 0;
                if (dataSize > 0)
                {
                    // An odd trailing byte is dropped. The fmt chunk is not consulted, so the data
                    // bytes are always taken as 16-bit samples.
                    int count = (int)(dataSize / 2);
                    samples = new short[count];
                    // BlockCopy moves raw bytes, so each byte pair becomes a sample in the
                    // platform's native byte order.
                    System.Buffer.BlockCopy(b, (int)dataOff, samples, 0, count * 2);
                }
                return true;
            }
            else
            {
                // Raw: whole file as int16; round down to even length
                int count = (int)(fileSize / 2);
                // A one-byte file yields an empty array and still returns true.
                samples = new short[count];
                System.Buffer.BlockCopy(b, 0, samples, 0, count * 2);
                return true;
            }
        }

        /// <summary>
        /// Gates the state machine once per sample. It leaves silence on a loud sample, returns to
        /// silence after more than 30 quiet samples in a row, moves to Wait_for_SilenceState_ after
        /// too long in one state, and otherwise runs FSKPh2StateProcess.
        /// </summary>
        private void FSKPh1()
        {
            // Remembered so that any state change made below, whether here or inside
            // FSKPh2StateProcess, resets the per-state counters.
            int OldLocalStateMachine = _ch.FSK_State;

            if (_ch.FSK_State == SilenceState_)
            {
                // The sample that crosses the start level only arms the machine.
                // FSKPh2StateProcess and the baud slots first run on the next sample, so the first
                // baud begins with that sample.
                if (_absCurrentSample > FSK_Start_Level)
                {
                    _ch.FSK_Sync_Cntr = 0;
                    _ch.FSK_State = FskRemoveTransient_;
                    _ch.Fsk_Twenty = 1;
                    _ch.FSKData = 0;
                    _ch.ExtractedData = 0;
                }
            }
            else
            {
                // This check comes before the timeout, so silence ends every state.
                // Wait_for_SilenceState_ is left only this way.
                if (_ch.SilenceCntr > 30) _ch.FSK_State = SilenceState_;
                else
                {
                    // In Wait_for_SilenceState_ neither the state machine nor the baud slots
                    // advance, so decoding halts until silence resets it.
                    if (_ch.FSK_State != Wait_for_SilenceState_)
                    {
                        // The counter is tested before it is incremented, so FSKPh2StateProcess
                        // runs on at most 10001 samples of one state.
                        if (_ch.FSK_State_Cntr > 10000) _ch.FSK_State = Wait_for_SilenceState_;
                        else
                        {
                            FSKPh2StateProcess();
                            // Incremented after processing, so FSKPh2StateProcess sees the count
                            // of earlier samples in the state. If it changed the state, the reset
                            // below overrides this increment.
                            _ch.FSK_State_Cntr++;
                        }
                    }
                }
            }

            if (OldLocalStateMachine != _ch.FSK_State)
            {
                _ch.FSK_State_Cntr = 0;
                _ch.FSK_State_DebugCntr = 0;
            }
        }

        /// <summary>
        /// Runs the baud function first on every sample, so the 20-slot framing keeps advancing in
        /// every state handled here. It then moves the state on according to the baud that comes
        /// back.
        /// </summary>
        private void FSKPh2StateProcess()
        {
            int LocalBaudReady = 0;

            _ch.Start_DebugCntr++;
            _ch.FSK_State_DebugCntr++;

            // Nonzero only on the sample that completes a baud, and during the alternation hunt
            // only when that baud was not a slip.
            LocalBaudReady = FSKPh3BaudFunc();

            switch (_ch.FSK_State)
            {
                case FskRemoveTransient_:
                    // The first 40 samples after the start are passed over. The baud slots still
                    // advance here, but their results are ignored.
                    if (_ch.FSK_State_Cntr >= 40) _ch.FSK_State = FskMarkSpaceMagitudeDiffrenceState_;
                    break;

                // Lasts a single sample: it seeds LastBaud and clears the counter before the
                // alternation hunt begins.
                case FskMarkSpaceMagitudeDiffrenceState_:
                    _ch.FSK_State = FskMarkSpaceState_;
                    _ch.LastBaud = Space_;
                    _ch.FSK_GeneralCounter = 0;
                    break;

                case FskMarkSpaceState_:
                    if (LocalBaudReady != 0)
                    {
                        // Alternation must be found within 5000 samples of entering this state,
                        // checked only when a baud is ready.
                        if (_ch.FSK_State_Cntr > 5000)
                        {
                            _ch.FSK_State = Wait_for_SilenceState_;
                            _ch.FSK_GeneralCounter = 0;
                        }
                        else
                        {
                            if (_baud != 2)
                            {
                                // The slip check in FSKPh3BaudFunc withholds repeated or
                                // unclassified bauds in this state, so each ready baud differs
                                // from the last one. The 19th ready baud therefore moves the state
                                // on.
                                if (_ch.CurrentBaud != _ch.LastBaud)
                                {
                                    _ch.FSK_GeneralCounter++;
                                    if (_ch.FSK_GeneralCounter > 18)
                                    {
                                        _ch.FSK_State = Fsk_Wait_for_SequenceMarkState_;
                                        _ch.FSK_GeneralCounter = 0;
                                    }
                                }
                                else _ch.FSK_GeneralCounter = 0;
                            }
                        }
                    }
                    break;

                case Fsk_Wait_for_SequenceMarkState_:
                    // Counts ready bauds where a mark follows a mark. Other bauds don't reset the
                    // count, so 37 such pairs are needed in total, not necessarily in a row. Only
                    // the 10000-sample limit in FSKPh1 bounds this state.
                    if (LocalBaudReady != 0)
                    {
                        if (_ch.CurrentBaud == Mark_)
                        {
                            if (_ch.LastBaud == Mark_)
                            {
                                if (++_ch.FSK_GeneralCounter > 36)
                                {
                                    _ch.FSK_State = FskSequenceMarkState_;
                                    _ch.FSK_GeneralCounter = 0;
                                }
                            }
                        }
                    }
                    break;

                case FskSequenceMarkState_:
                    if (LocalBaudReady != 0)
                    {
                        // This state is limited to 8000 samples.
                        if (_ch.FSK_State_Cntr > 8000) _ch.FSK_State = Wait_for_SilenceState_;
                        else
                        {
                            // Unlike the previous state, the count restarts on any non-mark, so 31
                            // consecutive marks are needed.
                            if (_ch.CurrentBaud == Mark_) _ch.FSK_GeneralCounter++;
                            else _ch.FSK_GeneralCounter = 0;

                            if (_ch.FSK_GeneralCounter > 30) _ch.FSK_State = FskCollectDataWaitForStartBitState_;
                        }
                    }
                    break;

                case FskCollectDataWaitForStartBitState_:
                    if (LocalBaudReady != 0)
                    {
                        // The first space baud is taken as the start bit of the first byte. The
                        // cursor is set to bmpBit1, so the next eight bauds become data bits.
                        if (_ch.CurrentBaud == Space_)
                        {
                            FreeNumberFunc(0x21);
                            FreeNumberFunc(0x28);
                            _ch.FSK_State = FskCollectDataState_;
                            _ch.FSK_GeneralCounter = 0x01;
                            _ch.FSKData = 0;
                            _ch.FSK_DataCntr = 0;
                        }
                    }
                    break;

                // Collection doesn't end by itself. It continues until silence or until FSKPh1's
                // per-state sample limit is reached.
                case FskCollectDataState_:
                    if (LocalBaudReady != 0)
                    {
                        // The cursor's value tells which baud of the frame this is: bmpBit1 to
                        // bmpBit8 are data bits, bmpBit9 completes the byte, and bmpBit10 closes
                        // the frame.
                        switch (_ch.FSK_GeneralCounter)
                        {
                            case bmpBit1:
                            case bmpBit2:
                            case bmpBit3:
                            case bmpBit4:
                            case bmpBit5:
                            case bmpBit6:
                            case bmpBit7:
                            case bmpBit8:
                                // Bits arrive least significant first, and a mark sets the bit.
                                // For example, mark, space, mark and then five spaces give 1 + 4 =
                                // 5.
                                if (_ch.CurrentBaud == Mark_) _ch.FSKData = _ch.FSKData + _ch.FSK_GeneralCounter;
                                _ch.FSK_GeneralCounter <<= 1;
                                break;

                            // The ninth baud's own value is not read. The byte already assembled
                            // is handled here and counted in FSK_DataCntr, which starts at 1.
                            case bmpBit9:
                                _ch.FSK_DataCntr++;
                                // The first byte picks the layout: 0x80 selects layout 0, 0x04
                                // selects layout 1, and anything else gives -1. For -1 nothing is
                                // printed, though bytes are still counted.
                                if (_ch.FSK_DataCntr == 1)
                                {
                                    _ch.FSK_MessType = -1;
                                    if (_ch.FSKData == bmpBit8) _ch.FSK_MessType = 0;
                                    else if (_ch.FSKData == bmpBit3) _ch.FSK_MessType = 1;
                                }
                                else
                                {
                                    switch (_ch.FSK_MessType)
                                    {
                                        case 0:
                                            // In layout 0, bytes 5 to 12 go to PrintFSKDateTime
                                            // and byte 14 gives the number length. Bytes 2 to 4
                                            // and 13 are skipped.
                                            switch (_ch.FSK_DataCntr)
                                            {
                                                case 0x05:
                                                case 0x06:
                                                case 0x07:
                                                case 0x08:
                                                case 0x09:
                                                case 0x0a:
                                                case 0x0b:
                                                case 0x0c:
                                                    PrintFSKDateTime(_ch.FSKData);
                                                    break;
                                                case 0x0e:
                                                    // Stored as length plus one so that the bound below
                                                    // is exclusive. A length byte of 10 gives NumLength
                                                    // 11, and bytes 15 through 24 are printed, ten
                                                    // characters.
                                                    _ch.NumLength = _ch.FSKData + 1;
                                                    break;
                                                default:
                                                    if (_ch.FSK_DataCntr > 0x0e && _ch.FSK_DataCntr < (0x0e + _ch.NumLength))
                                                        PrintFSK(_ch.FSKData);
                                                    break;
                                            }
                                            break;

                                        case 1:
                                            switch (_ch.FSK_DataCntr)
                                            {
                                                case 0x02:
                                                    // Layout 1 stores the length byte, which counts the
                                                    // 8 date bytes and the number, and prints from byte
                                                    // 11 while the count stays below 3 + NumLength. For
                                                    // example, NumLength 18 prints bytes 11 through 20.
                                                    _ch.NumLength = _ch.FSKData;
                                                    break;
                                                case 0x03:
                                                case 0x04:
                                                case 0x05:
                                                case 0x06:
                                                case 0x07:
                                                case 0x08:
                                                case 0x09:
                                                case 0x0a:
                                                    PrintFSKDateTime(_ch.FSKData);
                                                    break;
                                                default:
                                                    if (_ch.FSK_DataCntr > 0x0a && _ch.FSK_DataCntr < (0x03 + _ch.NumLength))
                                                        PrintFSK(_ch.FSKData);
                                                    break;
                                            }
                                            break;
                                    }
                                }

                                _ch.FSK_GeneralCounter = bmpBit10;
                                break;

                            // This baud is consumed as the next byte's start bit without checking
                            // its value, and the cursor returns to bmpBit1. Bytes are therefore
                            // expected back to back, with no idle bauds between them.
                            case bmpBit10:
                                _ch.FSK_GeneralCounter = bmpBit1;
                                _ch.FSKData = 0;
                                break;
                        }
                    }
                    break;

                case Wait_for_SilenceState_:
                    break;

                default:
                    // Any state number not handled above falls back to silence.
                    _ch.FSK_State = SilenceState_;
                    break;
            }
        }

        /// <summary>
        /// Splits the sample stream into a repeating 20-sample cycle of three bauds: slots 1-6,
        /// 8-13 and 15-20, with slots 7 and 14 skipped. Each baud spans six samples, and the cycle
        /// averages 20/3 samples per baud. Each of a baud's five steps between consecutive samples
        /// sets two bits of ExtractedData. The baud is classified into CurrentBaud on its sixth
        /// sample, and the function returns 1 on that sample.
        /// </summary>
        private int FSKPh3BaudFunc()
        {
            int LocalBaudReady = 0;
            int LocalSlip = 0;

            // LastSample is the previous sample whatever its slot, so the step into slot 1 is
            // computed but never recorded.
            int LocalDiff = _currentSample - _ch.LastSample;
            int LocalAbsDiff = LocalDiff < 0 ? -LocalDiff : LocalDiff;

            switch (_ch.Fsk_Twenty)
            {
                // These samples belong to no baud, so the baud after each of them starts one
                // sample later than six-sample spacing would place it.
                case 7:
                case 14:
                    break;

                case 1:
                case 8:
                case 15:
                    // The first sample of a baud only stores values; its step from the previous
                    // baud is not coded.
                    _ch.Sample_1 = _currentSample;
                    _ch.ExtractedData = 0;
                    _ch.FirstBaud_Sample = _currentSample;
                    break;

                case 2:
                case 9:
                case 16:
                    _ch.Sample_2 = _currentSample;
                    // Each step writes two bits: both clear for a change under 500, the lower bit
                    // for a rise and the upper bit for a fall. A baud rising by 500 or more on all
                    // five steps gives 1 + 4 + 16 + 64 + 256 = 341, which no case below lists, so
                    // it becomes None_.
                    if (LocalAbsDiff < FSK_equal_Samples_Dif)
                    {
                        _ch.ExtractedData &= ~bmpBit1;
                        _ch.ExtractedData &= ~bmpBit2;
                    }
                    else
                    {
                        if (LocalDiff > 0)
                        {
                            _ch.ExtractedData |= bmpBit1;
                            _ch.ExtractedData &= ~bmpBit2;
                        }
                        else
                        {
                            _ch.ExtractedData &= ~bmpBit1;
                            _ch.ExtractedData |= bmpBit2;
                        }
                    }
                    // The signed differences are kept per step for the tie-break cases below.
                    _ch.Diff_1 = LocalDiff; _ch.abs_Diff_1 = LocalAbsDiff;
                    break;

                case 3:
                case 10:
                case 17:
                    _ch.Sample_3 = _currentSample;
                    if (LocalAbsDiff < FSK_equal_Samples_Dif)
                    {
                        _ch.ExtractedData &= ~bmpBit3;
                        _ch.ExtractedData &= ~bmpBit4;
                    }
                    else
                    {
                        if (LocalDiff > 0)
                        {
                            _ch.ExtractedData |= bmpBit3;
                            _ch.ExtractedData &= ~bmpBit4;
                        }
                        else
                        {
                            _ch.ExtractedData &= ~bmpBit3;
                            _ch.ExtractedData |= bmpBit4;
                        }
                    }
                    _ch.Diff_2 = LocalDiff; _ch.abs_Diff_2 = LocalAbsDiff;
                    break;

                case 4:
                case 11:
                case 18:
                    _ch.Sample_4 = _currentSample;
                    if (LocalAbsDiff < FSK_equal_Samples_Dif)
                    {
                        _ch.ExtractedData &= ~bmpBit5;
                        _ch.ExtractedData &= ~bmpBit6;
                    }
                    else
                    {
                        if (LocalDiff > 0)
                        {
                            _ch.ExtractedData |= bmpBit5;
                            _ch.ExtractedData &= ~bmpBit6;
                        }
                        else
                        {
                            _ch.ExtractedData &= ~bmpBit5;
                            _ch.ExtractedData |= bmpBit6;
                        }
                    }
                    _ch.Diff_3 = LocalDiff; _ch.abs_Diff_3 = LocalAbsDiff;
                    break;

                case 5:
                case 12:
                case 19:
                    _ch.Sample_5 = _currentSample;
                    if (LocalAbsDiff < FSK_equal_Samples_Dif)
                    {
                        _ch.ExtractedData &= ~bmpBit7;
                        _ch.ExtractedData &= ~bmpBit8;
                    }
                    else
                    {
                        if (LocalDiff > 0)
                        {
                            _ch.ExtractedData |= bmpBit7;
                            _ch.ExtractedData &= ~bmpBit8;
                        }
                        else
                        {
                            _ch.ExtractedData &= ~bmpBit7;
                            _ch.ExtractedData |= bmpBit8;
                        }
                    }
                    _ch.Diff_4 = LocalDiff; _ch.abs_Diff_4 = LocalAbsDiff;
                    break;

                case 6:
                case 13:
                case 20:
                    _ch.Sample_6 = _currentSample;
                    if (LocalAbsDiff < FSK_equal_Samples_Dif)
                    {
                        _ch.ExtractedData &= ~bmpBit9;
                        _ch.ExtractedData &= ~bmpBit10;
                    }
                    else
                    {
                        if (LocalDiff > 0)
                        {
                            _ch.ExtractedData |= bmpBit9;
                            _ch.ExtractedData &= ~bmpBit10;
                        }
                        else
                        {
                            _ch.ExtractedData &= ~bmpBit9;
                            _ch.ExtractedData |= bmpBit10;
                        }
                    }
                    _ch.Diff_5 = LocalDiff; _ch.abs_Diff_5 = LocalAbsDiff;
                    // LastBaud takes the previous classification just before the new one is made,
                    // so the two hold adjacent bauds.
                    _ch.LastBaud = _ch.CurrentBaud;
                    LocalBaudReady = 1;
                    break;
            }

            if (LocalBaudReady != 0)
            {
                // Codes in the first list always mean mark, and codes in the second always mean
                // space. The cases after them decide from the stored step differences or samples,
                // and any other code gives None_.
                switch (_ch.ExtractedData)
                {
                    case 82:
                    case 86:
                    case 161:
                    case 169:
                    case 296:
                    case 298:
                    case 338:
                    case 342:
                    case 362:
                    case 394:
                    case 424:
                    case 425:
                    case 426:
                    case 532:
                    case 533:
                    case 549:
                    case 596:
                    case 597:
                    case 598:
                    case 645:
                    case 661:
                    case 673:
                    case 681:
                        _ch.CurrentBaud = Mark_;
                        break;

                    case 18:
                    case 33:
                    case 37:
                    case 72:
                    case 73:
                    case 74:
                    case 88:
                    case 89:
                    case 105:
                    case 132:
                    case 133:
                    case 134:
                    case 146:
                    case 150:
                    case 164:
                    case 166:
                    case 265:
                    case 289:
                    case 292:
                    case 293:
                    case 294:
                    case 328:
                    case 329:
                    case 344:
                    case 353:
                    case 357:
                    case 388:
                    case 389:
                    case 390:
                    case 404:
                    case 405:
                    case 406:
                    case 420:
                    case 422:
                    case 530:
                    case 536:
                    case 538:
                    case 584:
                    case 585:
                    case 586:
                    case 600:
                    case 601:
                    case 608:
                    case 617:
                    case 644:
                    case 646:
                    case 656:
                    case 658:
                    case 662:
                    case 666:
                    case 676:
                    case 678:
                        _ch.CurrentBaud = Space_;
                        break;

                    case 677:
                        if (_ch.Diff_2 > _ch.Diff_1) _ch.CurrentBaud = Space_;
                        else _ch.CurrentBaud = Mark_;
                        break;

                    // Margins are in sample units. Here a mark needs the second step to exceed the
                    // first by more than 600. Diff_1 = 700 with Diff_2 = 1400 gives a mark, and
                    // Diff_2 = 1200 gives a space.
                    case 297:
                        if (_ch.Diff_2 - 600 > _ch.Diff_1) _ch.CurrentBaud = Mark_;
                        else _ch.CurrentBaud = Space_;
                        break;

                    case 534:
                        if (_ch.Diff_2 - 600 > _ch.Diff_1) _ch.CurrentBaud = Mark_;
                        else _ch.CurrentBaud = Space_;
                        break;

                    case 165:
                        if (_ch.Diff_3 + _ch.Diff_4 > _ch.Diff_1 + _ch.Diff_2 + 1200) _ch.CurrentBaud = Mark_;
                        else _ch.CurrentBaud = Space_;
                        break;

                    case 660:
                        if (_ch.Diff_2 + _ch.Diff_3 > _ch.Diff_4 + _ch.Diff_5 + 600) _ch.CurrentBaud = Mark_;
                        else _ch.CurrentBaud = Space_;
                        break;

                    case 360:
                        if (_ch.Diff_2 - 600 > _ch.Diff_1) _ch.CurrentBaud = Space_;
                        else _ch.CurrentBaud = Mark_;
                        break;

                    case 346:
                        // Integer division is positive only when both differences share a sign and
                        // Diff_2 is at least as large in magnitude. 600 and 900 give 1 and a
                        // space; 600 and 500 give 0 and a mark. The zero check prevents division
                        // by zero.
                        if (_ch.Diff_1 != 0 && _ch.Diff_2 / _ch.Diff_1 > 0) _ch.CurrentBaud = Space_;
                        else _ch.CurrentBaud = Mark_;
                        break;

                    case 330:
                        if (_ch.Diff_2 - 800 > _ch.Diff_1) _ch.CurrentBaud = Space_;
                        else _ch.CurrentBaud = Mark_;
                        break;

                    case 417:
                        if (_ch.Diff_3 + _ch.Diff_4 < _ch.Diff_5 + 2000) _ch.CurrentBaud = Space_;
                        else _ch.CurrentBaud = Mark_;
                        break;

                    case 421:
                        _ch.CurrentBaud = Space_;
                        // A mark needs the first sample above the fifth and sixth, and the second
                        // sample above the sum of the halved first and third. Halving each before
                        // adding rounds down, so that sum is at most one below their mean.
                        if (_ch.Sample_1 > _ch.Sample_6)
                            if (_ch.Sample_1 > _ch.Sample_5)
                                if ((_ch.Sample_1 >> 1) + (_ch.Sample_3 >> 1) < _ch.Sample_2) _ch.CurrentBaud = Mark_;
                        break;

                    case 602:
                        _ch.CurrentBaud = Space_;
                        // The mirror of the case above, with every comparison reversed.
                        if (_ch.Sample_1 < _ch.Sample_6)
                            if (_ch.Sample_1 < _ch.Sample_5)
                                if ((_ch.Sample_1 >> 1) + (_ch.Sample_3 >> 1) > _ch.Sample_2) _ch.CurrentBaud = Mark_;
                        break;

                    case 90:
                        if (_ch.Diff_3 > _ch.Diff_2) _ch.CurrentBaud = Mark_;
                        else _ch.CurrentBaud = Space_;
                        break;

                    case 361:
                        if (_ch.Diff_1 + 1500 < _ch.Diff_2) _ch.CurrentBaud = Mark_;
                        else _ch.CurrentBaud = Space_;
                        break;

                    case 594:
                        if (_ch.Diff_1 + _ch.Diff_2 < _ch.Diff_3) _ch.CurrentBaud = Mark_;
                        else _ch.CurrentBaud = Space_;
                        break;

                    default:
                        _ch.CurrentBaud = None_;
                        break;
                }

                // While hunting for the alternating preamble, a baud that is unclassified or
                // repeats the last one counts as a slip. More than 10 slips abandon the attempt.
                // The bit code is shifted down one step and the baud is reported as not ready, so
                // the caller sees no baud this time. The next sample is read in the same slot, so
                // the baud frame slides one sample later against the signal.
                if (_ch.FSK_State == FskMarkSpaceState_)
                {
                    if (_ch.CurrentBaud == None_) LocalSlip = 1;
                    else
                    {
                        if (_ch.CurrentBaud == _ch.LastBaud) LocalSlip = 1;
                    }
                }

                if (_ch.FSK_State == FskMarkSpaceState_)
                {
                    if (LocalSlip == 1)
                    {
                        _ch.FSK_Sync_Cntr++;
                        // FSK_Sync_Cntr is cleared only when leaving silence, so slips add up over
                        // the whole attempt. The eleventh slip sends the machine to wait for
                        // silence.
                        if (_ch.FSK_Sync_Cntr > 10) _ch.FSK_State = Wait_for_SilenceState_;
                        // Shifting by two drops the first step, so steps 2 to 5 now occupy bits 1
                        // to 8. The next sample's step then writes bits 9 and 10.
                        _ch.ExtractedData >>= 2;
                        // Slot 6, 13 or 20 copies CurrentBaud into LastBaud on the retry, so
                        // LastBaud becomes None_. The retried baud is then accepted if it gets any
                        // mark or space code.
                        _ch.CurrentBaud = None_;
                        LocalBaudReady = 0;
                        _ch.Fsk_Twenty--;
                    }
                }
            }

            _ch.Fsk_Twenty++;
            if (_ch.Fsk_Twenty > 20) _ch.Fsk_Twenty = 1;

            return LocalBaudReady;
        }

        /// <summary>
        /// Runs once per sample: it updates the silence count, drives the state machine, and then
        /// stores the sample so that the next call's step is taken against it.
        /// </summary>
        private void ProcessSample(int s)
        {
            _currentSample = s;
            _absCurrentSample = s < 0 ? -s : s;

            // A magnitude under 700 counts as quiet, and anything louder resets the count. A
            // sample between 700 and 1000 therefore neither counts toward silence nor starts
            // detection from silence.
            if (_absCurrentSample < 700)
            {
                // Capped at FSK_Start_Level so that a long quiet stretch can't grow the counter
                // without bound; only the test for more than 30 reads it.
                if (_ch.SilenceCntr < FSK_Start_Level) _ch.SilenceCntr++;
            }
            else
            {
                _ch.SilenceCntr = 0;
            }

            FSKPh1();

            _ch.LastLastSample = _ch.LastSample;
            _ch.LastSample = _currentSample;
        }

        /// <summary>
        /// Each run starts from a fresh channel and an empty result, so output from earlier calls
        /// never mixes in. n must not exceed x.Length; DetectSamples clamps it and DetectFile
        /// passes the array length.
        /// </summary>
        private int RunFsk(short[] x, int n)
        {
            // A null array or a count of zero or less leaves the result empty.
            if (x == null || n <= 0) { _resultLen = 0; return 0; }
            FSKZeroing();
            _resultLen = 0;
            for (int i = 0; i < n; i++) ProcessSample(x[i]);
            return 0;
        }

        /// <summary>
        /// Replaces the builder's contents with the decoded text, up to MAXRESULT - 1 = 4095
        /// characters; a 4096th character stored by CapChar is left out.
        /// </summary>
        private void CopyResult(StringBuilder result)
        {
            if (result == null) return;
            int len = _resultLen;
            if (len > MAXRESULT - 1) len = MAXRESULT - 1;
            result.Length = 0;
            if (len > 0) result.Append(_result, 0, len);
        }

        //---------------------------------------------------------------
        // Public API
        //---------------------------------------------------------------

        public int DetectFile(string filename, StringBuilder result)
        {
            if (result == null) result = new StringBuilder(MAXRESULT);
            // Cleared before reading, so a failed read returns -1 with an empty builder.
            result.Length = 0;
            short[] samples;
            if (!ReadSamples(filename, out samples)) return -1;
            // A WAV with an empty data chunk gives null samples. That becomes a zero count and an
            // empty result.
            RunFsk(samples, samples != null ? samples.Length : 0);
            CopyResult(result);
            return 0;
        }

        public int DetectSamples(short[] samples, int numSamples, StringBuilder result)
        {
            if (result == null) result = new StringBuilder(MAXRESULT);
            result.Length = 0;
            if (samples == null) return -1;
            // Counts beyond the array are clamped. A zero or negative count yields an empty result
            // and still returns 0.
            if (numSamples > samples.Length) numSamples = samples.Length;
            RunFsk(samples, numSamples);
            CopyResult(result);
            return 0;
        }

        public string Detect(string filename)
        {
            StringBuilder sb = new StringBuilder(MAXRESULT);
            // The status code is dropped, so a file that can't be read comes back as an empty
            // string, just like a file with nothing decoded.
            DetectFile(filename, sb);
            return sb.ToString();
        }

        public int Start() { return 0; }
        public int Stop() { return 0; }
        public int FreeMemory() { return 0; }

        /// <summary>
        /// All decoder state for one run, held as plain fields that are zero on construction.
        /// FSKPh1, FSKPh2StateProcess and FSKPh3BaudFunc read and write it directly.
        /// </summary>
        private class FSKChannel
        {
            /// <summary>
            /// Samples spent in the current state; FSKPh1 clears it on every state change.
            /// </summary>
            public int FSK_State_Cntr;
            public int FSK_State;
            /// <summary>
            /// Reused by each state: it counts alternating bauds, then mark pairs, then consecutive
            /// marks, and finally serves as the one-hot bit cursor while collecting data.
            /// </summary>
            public int FSK_GeneralCounter;
            public int FSKData;
            /// <summary>
            /// Current slot, 1 to 20, within the three-baud cycle.
            /// </summary>
            public int Fsk_Twenty;
            public int CurrentBaud;
            public int LastBaud;
            public int MarkSpaceDifferentMagitude;
            /// <summary>
            /// Ten-bit step-direction code of the baud in progress.
            /// </summary>
            public int ExtractedData;
            /// <summary>
            /// Number of bytes completed in the message; the first byte is the layout byte.
            /// </summary>
            public int FSK_DataCntr;
            public int FSK_MessType;
            /// <summary>
            /// Upper bound on the positions of printed bytes, read differently by each layout.
            /// </summary>
            public int NumLength;
            public int NumberOfPeakInBaud;
            public int FirstBaud_Sample;
            /// <summary>
            /// Signed step differences of the last completed baud, read by the tie-break cases.
            /// </summary>
            public int Diff_1, Diff_2, Diff_3, Diff_4, Diff_5;
            public int abs_Diff_1, abs_Diff_2, abs_Diff_3, abs_Diff_4, abs_Diff_5;
            /// <summary>
            /// The six samples of the last baud; among the classification cases, only 421 and 602
            /// read them.
            /// </summary>
            public int Sample_1, Sample_2, Sample_3, Sample_4, Sample_5, Sample_6;
            public int FSK_Sync_Cntr;
            /// <summary>
            /// Consecutive quiet samples, held at no more than FSK_Start_Level.
            /// </summary>
            public int SilenceCntr;
            /// <summary>
            /// The previous sample, which is the base of every step difference.
            /// </summary>
            public int LastSample;
            public int LastLastSample;
            public int Disconnect;
            public int Vox_Status;
            public int Start_DebugCntr;
            public int FSK_State_DebugCntr;
        }
    }
}
