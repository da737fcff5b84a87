/*
 * Loads a .bin image, checks its trailing CRC and its layout, then downloads it to a device over a
 * serial port in two stages, driven by a timer-based state machine. The image holds a two-byte
 * flasher length, a RAM flasher, the main program and a four-byte CRC. openBinFileMenuItem_Click
 * fills inFile and the offsets and block counts that the download then uses.
 * btnStartDownload_Click opens the port and arms DownloadManagerTmr_Tick, which handles one state
 * per tick: it sends a text command, closes and reopens the port, streams the flasher in 102-byte
 * packets, sends a jump, then streams the main program in 550-byte packets and a final jump. Every
 * packet is built by CreatePacket into the shared txBlock, and every outcome ends in
 * SetDownloadComplete, which closes the port and restores the controls.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
namespace CSharpFormsLoader
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Byte offsets in txBlock for packets built by CreatePacket. CreatePacket writes the
        /// length low byte at index 2 and the high byte at 3, and writes the checksum low byte
        /// first too. th_checksum equals 4 + 550, so it marks the checksum only for a main-program
        /// packet; a 102-byte flasher packet puts its checksum at 106.
        /// </summary>
        private enum TE_tx_block
        {
            th_preamble = 0,
            th_cmd,
            th_data_length = 2,        // MSB byte first
            th_data_start = 4,         // 4 byte header   
            th_checksum = 554,         // checksum MSB byte first =  MAX_PACKET_SIZE +4
        }




        /// <summary>
        /// Size of the inFile and configFile buffers; a file must be strictly smaller than this to
        /// load, so every index read stays inside them.
        /// </summary>
        private const UInt32 MAX_FILE_SIZE   = 0x100000;
        /// <summary>
        /// Polynomial for Crc32, applied MSB-first without bit reflection.
        /// </summary>
        private const UInt32 CRC32_POLY      = 0x04c11db7;

        /// <summary>
        /// First byte of every packet built by CreatePacket.
        /// </summary>
        private const Byte TX_PREAMBLE        = 0x0E;

        /// <summary>
        /// Command bytes placed at txBlock[1]: program a block, jump into the RAM flasher, jump to
        /// the main program.
        /// </summary>
        private const Byte TX_PROG_BLK_CMD    = 0x0A;
        private const Byte TX_JUMP_TO_FLASHER = 0x0B;
        private const Byte TX_JUMP_TO_MAIN_CMD = 0x0C;

        /// <summary>
        /// Single-byte device replies matched while the RAM flasher is being sent and before the
        /// jump into it.
        /// </summary>
        private const Byte PRELOADER_PROG_ACK              = 0xA1;
        private const Byte PRELOADER_RESEND_BLOCK          = 0xA2;
        private const Byte PRELOADER_WAITING_FOR_PACKET    = 0x77;
        private const Byte PRELOADER_RECEIVING_PACKET      = 0x72;

        /// <summary>
        /// One-byte prompts sent back when the matching stage reports a coms-select ack.
        /// </summary>
        private const Byte PRE_LOADER_START_DOWNLOAD_PROMPT = 0x73;
        private const Byte MAIN_LOADER_START_DOWNLOAD_PROMPT = 0x64;

        /// <summary>
        /// Single-byte replies matched once the main-program stage runs; ls_wait_ack turns each
        /// into a resend, the next block or an end of the download.
        /// </summary>
        private const Byte MAIN_LOADER_PROG_ACK           = 0xB1;
        private const Byte MAIN_LOADER_RESEND_BLOCK       = 0xB2;
        private const Byte MAIN_LOADER_CHECKSUM_FAIL      = 0xB3;
        private const Byte MAIN_LOADER_FLASH_FAIL         = 0xB4;
        private const Byte MAIN_LOADER_FLASH_NOT_ALLOWED  = 0xC1;
        private const Byte MAIN_LOADER_WRONG_MODEL        = 0xC2;
        private const Byte MAIN_LOADER_WAITING_FOR_PACKET = 0x66;
        private const Byte MAIN_LOADER_COMS_SELECT_ACK    = 0x6E;
        private const Byte FLASHER_COMS_SELECT_ACK        = 0x63; 

        /// <summary>
        /// Status codes passed to SetDownloadComplete to choose the message shown.
        /// </summary>
        private const int DOWNLOAD_SUCCESS           = 1;
        private const int DOWNLOAD_FAIL              = 2;
        private const int DOWNLOAD_NOT_ALLOWED       = 3;
        private const int CONNECTED_KESTREL_WRONG_MODEL = 4;
        private const int FAILED_TO_CONNECT             = 5;


        /// <summary>
        /// Payload bytes per main-program packet; the main-program section must be an exact
        /// multiple of this or the file is rejected.
        /// </summary>
        private const UInt32 PROG_BLK_SIZE    = 550;
        /// <summary>
        /// Length of txBlock and of the serial port's read and write buffers.
        /// </summary>
        private const UInt32 SIZE_TX_BLOCK    = 1024;
        private const UInt32 FLASHER_BLK_SIZE = 102;     // must be multiple of 2
        private const UInt32 INT_VECTOR_BLOCK = 0x70;

        /// <summary>
        /// These count DownloadManagerTmr ticks, not milliseconds; at the timer's default 100 ms
        /// interval, 300 ticks is about 30 s and 10 ticks about 1 s.
        /// </summary>
        private const UInt32 DOWNLOAD_TIMEOUT = 300;
        private const int CLOSE_PORT_TIMEOUT = 10;
        private const int REBOOT_TIMEOUT = 10;


        /// <summary>
        /// inFile holds the last .bin image and is the source of every packet payload and of Crc32.
        /// </summary>
        Byte[] configFile       = new Byte[MAX_FILE_SIZE];
        Byte[] inFile           = new Byte[MAX_FILE_SIZE];
        /// <summary>
        /// Shared by CreatePacket and the one-byte prompts; the resend states write it again
        /// unchanged, so nothing may alter it between a send and its resend.
        /// </summary>
        Byte[] txBlock          = new Byte[SIZE_TX_BLOCK];


        Int64 configFileLen  = 0;
        Int64 inputFileLen  = 0;
        Boolean inputFileValid = false;
        /// <summary>
        /// Set by openBinFileMenuItem_Click: the flasher starts at index 2 and the main program
        /// right after it.
        /// </summary>
        UInt32 ramFlasherOffset = 0;
        UInt32 ramFlasherSize = 0;
        UInt32 mainProgOffset = 0;
        UInt32 mainProgSize = 0;
        /// <summary>
        /// True from btnStartDownload_Click until SetDownloadComplete; while it is set, the tick
        /// runs the state machine and the port list is not refreshed.
        /// </summary>
        Boolean startDownload = false;
        /// <summary>
        /// Kept up to date by portList_SelectedIndexChanged and read by OpenSerialPort.
        /// </summary>
        String strSelPort = string.Empty;
        SerialPort port = null;
        TE_load_state loadState;
        UInt32 numRamFlasherBlks = 0;
        UInt32 numMainProgBlks = 0;
        /// <summary>
        /// Byte count of the last data placed in txBlock, kept across ticks so that a resend writes
        /// the same length.
        /// </summary>
        Int32 sizeTxBlk = 0;
        UInt32 flasherBlkNum = 0;
        UInt16 wrAdrs = 0;
        UInt16 numFlashBytesInPacket = 0;
        /// <summary>
        /// Offset from ramFlasherOffset of the next flasher block; it grows by 102 for each
        /// acknowledged block.
        /// </summary>
        UInt32 flasherBufIdx = 0;
        /// <summary>
        /// Set once the jump-to-flasher packet is sent, so the next flasher ack means the flasher
        /// is running rather than that a block was written.
        /// </summary>
        Boolean startOfpDownload = false;
        UInt32 blockNum = 0;
        /// <summary>
        /// Set once the jump-to-main packet is sent, so the next main-loader ack completes the
        /// download.
        /// </summary>
        Boolean jmpCmdSent = false;
        /// <summary>
        /// Ticks left before the download fails; SetDownloadTimeout reloads it and each tick counts
        /// it down.
        /// </summary>
        UInt32 downloadTimeout;
        int closePortTime;
        int rebootTime;
        /// <summary>
        /// Set only by loading an .ini whose byte 12 is 0x59, and never cleared afterwards.
        /// </summary>
        Boolean showErrors = false;

        //Variables used to track number of file / comms errors 
        int numResendRequests = 0;
        int numChkSumFail = 0;
        int numFlashFail = 0;
        int numMissedPkts = 0;

        /// <summary>
        /// States handled by DownloadManagerTmr_Tick, one state per tick. ls_unknown has no case
        /// and is the idle value set by SetDownloadComplete.
        /// </summary>
        private enum TE_load_state
        {
            ls_unknown = 0,
            ls_init,
            ls_send_flash_cmd,
            ls_wait_send_flash_cmd,
            ls_wait_for_loader_boot,
            ls_change_port_speed,
            ls_wait_com_select,
            ls_wait_flasher_loader_active,
            ls_send_flasher_block,
            ls_resend_flasher_block,
            ls_wait_flasher_ack,
            ls_send_jump_cmd,
            ls_wait_flasher_active,
            ls_send_block,
            ls_resend_block,
            ls_wait_ack,
            ls_send_jump_to_main_cmd,
            ls_complete
        }


        public Form1()
        {
            // Wires and enables both timers; the download timer ticks from the start but does
            // nothing until startDownload is set.
            InitializeComponent();
            inputFileValid = false;
            showErrors = false;
        }

        /// <summary>
        /// Picks the parser by name: a name containing ".bin" anywhere is read as an image,
        /// otherwise one containing ".ini" is read as a config file, with ".bin" tested first.
        /// </summary>
        private void openBinFileMenuItem_Click(object sender, EventArgs e)
        {
            Int64 fileIndex_l = 0;
            UInt32 crcCalc_l = 0;
            UInt32 crcRead_l = 0;
            Int64 crcIndex_l = 0;

            if ( openFileDialog1.ShowDialog() == DialogResult.OK )
            {
                if (openFileDialog1.FileName.Contains(".bin"))
                {
                    using (FileStream fs = new FileStream(openFileDialog1.FileName, FileMode.Open, FileAccess.Read))
                    {
                        //Finding the binary file size
                        inputFileLen = fs.Length;
                        // The lower bound leaves room for the four CRC bytes, and the upper bound
                        // keeps every byte inside inFile.
                        if ((inputFileLen >= 4) && (inputFileLen < MAX_FILE_SIZE))
                        {
                            using (BinaryReader br = new BinaryReader(fs))
                            {
                                for (fileIndex_l = 0; fileIndex_l < inputFileLen; fileIndex_l++)
                                {
                                    inFile[fileIndex_l] = br.ReadByte();
                                }

                                //Taking the CRC bytes from the .bin file which is located at the end of the file file
                                crcIndex_l = inputFileLen - 1;
                                // Reads the stored CRC from the last four bytes with the final
                                // byte as most significant, so a tail of 0x78 0x56 0x34 0x12 gives
                                // 0x12345678.
                                for (fileIndex_l = 0; fileIndex_l < 4; fileIndex_l++)
                                {
                                    crcRead_l <<= 8;
                                    crcRead_l |= inFile[crcIndex_l];
                                    crcIndex_l--;
                                }

                                // The CRC covers every byte except the four CRC bytes.
                                crcCalc_l = Crc32(inputFileLen - 4);

                                // A CRC mismatch leaves inputFileValid false and shows the
                                // same message as a bad layout.
                                inputFileValid = false;
                                if (crcCalc_l == crcRead_l)
                                {

                                    inputFileValid = true;
                                    // Bytes 0 and 1 give the flasher size, low byte first. For
                                    // example 0xCC 0x00 is 204 bytes, so the flasher fills indexes
                                    // 2..205 and the main program starts at 206.
                                    ramFlasherOffset = 2;
                                    ramFlasherSize = inFile[0];
                                    ramFlasherSize |= (UInt32)inFile[1] << 8;

                                    mainProgOffset = ramFlasherSize + 2;
                                    // Example: a 1310-byte file with a 204-byte flasher gives 1310
                                    // - 206 - 4 = 1100 bytes, which is 2 main blocks of 550
                                    // alongside 2 flasher blocks of 102.
                                    mainProgSize = (UInt32)inputFileLen - mainProgOffset - 4;

                                    // Both sections must split exactly into blocks; any remainder
                                    // marks the file invalid, although the block counts just
                                    // computed stay in the fields.
                                    numRamFlasherBlks = ramFlasherSize / FLASHER_BLK_SIZE;
                                    if ((ramFlasherSize % FLASHER_BLK_SIZE) > 0)
                                    {
                                        inputFileValid = false;
                                    }

                                    numMainProgBlks = mainProgSize / PROG_BLK_SIZE;
                                    if ((mainProgSize % PROG_BLK_SIZE) > 0)
                                    {
                                        inputFileValid = false;
                                    }
                                }

                                if (inputFileValid == false)
                                {
                                    MessageBox.Show("Input file contains errors");
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("Incompatible file size!");
                        }
                        fs.Close();
                    }
                }
                else if (openFileDialog1.FileName.Contains(".ini"))
                {
                    using (FileStream fs = new FileStream(openFileDialog1.FileName, FileMode.Open, FileAccess.Read))
                    {
                        configFileLen = fs.Length;
                        // An empty or oversized config file is refused before any byte is read.
                        if ((configFileLen > 0) && (configFileLen < MAX_FILE_SIZE))
                        {
                            using (BinaryReader br = new BinaryReader(fs))
                            {
                                for (fileIndex_l = 0; fileIndex_l < configFileLen; fileIndex_l++)
                                {
                                    configFile[fileIndex_l] = br.ReadByte();
                                }
                                
                                //Checking if showErrorsOnGui is on
                                if (configFile[12] == 0x59)
                                {
                                    // Only byte 12 of the config file is examined; once set,
                                    // showErrors stays true for the rest of the session.
                                    showErrors = true;
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("Incompatible file size!");
                        }
                        fs.Close();
                    }
                }
                else
                {
                    MessageBox.Show("Incompatible file type");
                }
            }
        }

        /// <summary>
        /// Advances the download by one step per tick. The switch sets flags and the next state,
        /// then a shared tail writes txBlock when sendTxBlk is set, steps the progress bar,
        /// refreshes the error labels and counts down the timeout. States that send or count down
        /// reload the timeout each time they run, while states that read replies mostly leave it
        /// running, so a silent device ends the download with DOWNLOAD_FAIL.
        /// </summary>
        private void DownloadManagerTmr_Tick(object sender, EventArgs e)
        {
            Boolean sendTxBlk = false;
            Int32 rxNumBytes  = 0;
            Byte rxByte       = 0;
            Boolean flasherBootPromptRxd = false;
            UInt32 fileIdx               = 0;
            Boolean advancePbar = false;

            if (startDownload)
            {
                switch (loadState)
                {
                    case TE_load_state.ls_init:
                        // Resets all per-download progress so a repeated download starts clean;
                        // the error counters on the labels restart at zero.
                        sizeTxBlk           = 0;
                        wrAdrs = 0;
                        flasherBlkNum       = 0;
                        numFlashBytesInPacket = 0;
                        flasherBufIdx       = 0;
                        startOfpDownload    = false;
                        blockNum = 0;
                        jmpCmdSent          = false;

                        //Reset to track number of file comms errors 
                        numResendRequests = 0;
                        numFlashFail = 0;
                        numChkSumFail = 0;
                        numMissedPkts = 0;

                      
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        loadState = TE_load_state.ls_send_flash_cmd;
                        break;
                    case TE_load_state.ls_send_flash_cmd:
                        // Sends the three bytes ':' ']' CR on the port opened by
                        // btnStartDownload_Click; this is plain text with no preamble or checksum.
                        // Input is cleared before the write, which happens at the end of this
                        // tick.
                        txBlock[0]          = (Byte)':';
                        txBlock[1]          = (Byte)']';
                        txBlock[2]          = 0x0D; //Carriage return

                        sendTxBlk           = true;
                        sizeTxBlk           = 3;
                        port.DiscardInBuffer();

                        closePortTime       = CLOSE_PORT_TIMEOUT;
                        loadState           = TE_load_state.ls_wait_send_flash_cmd;
                        break;
                    case TE_load_state.ls_wait_send_flash_cmd:
                        // Lets CLOSE_PORT_TIMEOUT ticks pass after the command before closing the
                        // port, then REBOOT_TIMEOUT more before reopening. The timeout is reloaded
                        // on every one of these ticks, so neither wait can count as a failure.
                        closePortTime--;
                        if (closePortTime <= 0)
                        {
                            CloseSerialPort();
                            rebootTime = REBOOT_TIMEOUT;
                            loadState = TE_load_state.ls_wait_for_loader_boot;
                        }
               
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        break;

                    case TE_load_state.ls_wait_for_loader_boot:
                        rebootTime--;
                        if (rebootTime <= 0)
                        {
                            loadState = TE_load_state.ls_change_port_speed;
                        }
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        break;

                    case TE_load_state.ls_change_port_speed:
                        // Reopens the same selected port at the same 9600 baud; if that fails, the
                        // download ends at once.
                        if (OpenSerialPort(9600))
                        {
                            SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                            loadState = TE_load_state.ls_wait_com_select;
                        }
                        else
                        {
                            SetDownloadComplete(DOWNLOAD_FAIL);
                        }
                        break;
                    
                    case TE_load_state.ls_wait_com_select:
                        // Reads only the bytes already buffered, so ReadByte does not wait; a
                        // later byte in the same batch can override the state set by an earlier
                        // one.
                        rxNumBytes = port.BytesToRead;
                        while (rxNumBytes > 0)
                        {
                            rxByte = (Byte)port.ReadByte();
                            // There are three ways in: a flasher coms-select ack goes through the
                            // prompt exchange, a flasher waiting byte starts the flasher blocks at
                            // once, and a main-loader byte skips the flasher stage.
                            if (rxByte == FLASHER_COMS_SELECT_ACK)
                            {
                                SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                                loadState = TE_load_state.ls_wait_flasher_loader_active;
                            }
                            else if (rxByte == PRELOADER_WAITING_FOR_PACKET)
                            {
                                progressBarFlashing.Value = 1;
                                loadState = TE_load_state.ls_send_flasher_block;
                            }
                            else if ((rxByte == MAIN_LOADER_WAITING_FOR_PACKET) || (rxByte == MAIN_LOADER_COMS_SELECT_ACK))
                            {
                                //Ram flasher already running, skip straight to the main program
                                progressBarFlashing.Value = (Int32)numRamFlasherBlks;
                                // The bar is moved to numRamFlasherBlks, as if every flasher block
                                // had been acknowledged.
                                loadState = TE_load_state.ls_wait_flasher_active;
                            }
                            else
                            {
                                //Do nothing
                            }
                            rxNumBytes--;
                        }
                        break;

                    case TE_load_state.ls_wait_flasher_loader_active:

                        rxNumBytes = port.BytesToRead;
                        flasherBootPromptRxd = false;

                        while (rxNumBytes > 0)
                        {
                            rxByte = (Byte)port.ReadByte();
                            // Each ack asks for the one-byte start prompt; several acks in one
                            // batch still give a single write, since only the flag and txBlock[0]
                            // are set.
                            if (rxByte == FLASHER_COMS_SELECT_ACK)
                            {
                                txBlock[0] = PRE_LOADER_START_DOWNLOAD_PROMPT;
                                sendTxBlk = true;                               
                                sizeTxBlk = 1;
                            }
                            else if (rxByte == PRELOADER_WAITING_FOR_PACKET)
                            {
                                flasherBootPromptRxd = true;
                            }
                            rxNumBytes--;
                        }

                        // Advances only after the whole batch is read, so a prompt triggered in
                        // that same batch is still written at the end of this tick.
                        if (flasherBootPromptRxd)
                        {
                            loadState = TE_load_state.ls_send_flasher_block;
                        }
                        break;

                    case TE_load_state.ls_send_flasher_block:
                        if (flasherBlkNum < numRamFlasherBlks)
                        {
                            // Builds the next flasher packet from 102 bytes of inFile at
                            // ramFlasherOffset + flasherBufIdx, giving 108 bytes in all. For
                            // example, block 1 copies indexes 104..205.
                            numFlashBytesInPacket = (UInt16)FLASHER_BLK_SIZE;
                            fileIdx = flasherBufIdx + ramFlasherOffset;
                            sizeTxBlk = (Int32)CreatePacket(TX_PROG_BLK_CMD, fileIdx, numFlashBytesInPacket);
                            sendTxBlk = true;
                            // Clearing stale input before the write means that ls_wait_flasher_ack
                            // reads only bytes that arrive after this packet.
                            port.DiscardInBuffer();
                            loadState = TE_load_state.ls_wait_flasher_ack;
                        }
                        else 
                        {
                            loadState = TE_load_state.ls_send_jump_cmd;
                        }
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        break;
                    case TE_load_state.ls_wait_flasher_ack:
                        rxNumBytes = port.BytesToRead;
                        while (rxNumBytes > 0)
                        {
                            rxByte = (Byte)port.ReadByte();
                            // The break below leaves the while loop, not the switch; any unread
                            // bytes stay in the port buffer until the next DiscardInBuffer.
                            if (rxByte == PRELOADER_PROG_ACK)
                            {
                                if (startOfpDownload)
                                {
                                    loadState = TE_load_state.ls_wait_flasher_active;
                                }
                                else
                                {
                                    // Progress, buffer index and block number move only on an ack,
                                    // so a resend repeats the same block.
                                    advancePbar = true;
                                    flasherBufIdx += numFlashBytesInPacket;
                                    wrAdrs += numFlashBytesInPacket;
                                    flasherBlkNum++;
                                    loadState = TE_load_state.ls_send_flasher_block;
                                }
                                break;
                            }
                            else if ((rxByte == PRELOADER_RESEND_BLOCK) || (rxByte == PRELOADER_WAITING_FOR_PACKET))
                            {
                                //Checksum and packet received by Kestrel at ram flasher was bad and thus request to resend packet
                                loadState = TE_load_state.ls_resend_flasher_block;
                                break;
                            }
                            else
                            {
                                //do nothing
                            }
                            rxNumBytes--;
                        }
                        break;

                    // Writes txBlock again with the saved sizeTxBlk, repeating whichever packet
                    // was last built; after the jump command, that is the jump packet itself.
                    case TE_load_state.ls_resend_flasher_block:
                        sendTxBlk = true;
                        port.DiscardInBuffer();
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        loadState = TE_load_state.ls_wait_flasher_ack;
                        break;

                    case TE_load_state.ls_send_jump_cmd:
                        // The jump packet carries 102 bytes copied from inFile index 0, so its
                        // length field is 108, as for a flasher block. startOfpDownload sends the
                        // next ack to ls_wait_flasher_active.
                        sizeTxBlk   = (Int32) CreatePacket (TX_JUMP_TO_FLASHER, 0, (UInt16)FLASHER_BLK_SIZE);
                        sendTxBlk   = true;
                        startOfpDownload = true;
                        port.DiscardInBuffer();
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        loadState          = TE_load_state.ls_wait_flasher_ack;
                        break;

                    case TE_load_state.ls_wait_flasher_active:
                        // Waits for the second stage: a coms-select ack is answered with the
                        // one-byte main-loader prompt, which overwrites txBlock[0], and a waiting
                        // byte starts the main program, whose first packet is built fresh.
                        rxNumBytes = port.BytesToRead;
                        flasherBootPromptRxd = false;

                        while (rxNumBytes > 0)
                        {
                            rxByte = (Byte)port.ReadByte();
                            if (rxByte == MAIN_LOADER_WAITING_FOR_PACKET)
                            {
                                loadState = TE_load_state.ls_send_block;
                            }
                            else if (rxByte == MAIN_LOADER_COMS_SELECT_ACK)
                            {
                                txBlock[0] = MAIN_LOADER_START_DOWNLOAD_PROMPT;
                                sendTxBlk = true;
                                sizeTxBlk = 1;
                            }
                            rxNumBytes--;
                        }
                        break;
                    case TE_load_state.ls_send_block:
                        // Block n starts at mainProgOffset + n * 550 and makes a 556-byte packet;
                        // with mainProgOffset 206, block 1 starts at index 756.
                        fileIdx     = mainProgOffset + (blockNum * PROG_BLK_SIZE);
                        sizeTxBlk   = (Int32) CreatePacket (TX_PROG_BLK_CMD, fileIdx, (UInt16)PROG_BLK_SIZE);
                        sendTxBlk   = true;
                        port.DiscardInBuffer();
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        loadState   = TE_load_state.ls_wait_ack;
                        break;
                    case TE_load_state.ls_resend_block:
                        // Same as the flasher resend: the unchanged txBlock is written again with
                        // the saved length.
                        sendTxBlk = true;
                        port.DiscardInBuffer();
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        loadState = TE_load_state.ls_wait_ack;
                        break;
                    case TE_load_state.ls_wait_ack:
                        rxNumBytes = port.BytesToRead;
                        while (rxNumBytes > 0)
                        {
                            rxByte = (Byte)port.ReadByte();
                            // Before the jump, each ack moves on to the next block or, after the
                            // last block, to the jump-to-main command; after the jump, the ack
                            // leads to ls_complete and success on the next tick.
                            if (rxByte == MAIN_LOADER_PROG_ACK)
                            {
                                if (jmpCmdSent)
                                {
                                    loadState = TE_load_state.ls_complete;
                                }
                                else
                                {
                                    advancePbar = true;
                                    blockNum++;
                                    if (blockNum < numMainProgBlks)
                                    {
                                        loadState = TE_load_state.ls_send_block;
                                    }
                                    else
                                    {
                                        loadState = TE_load_state.ls_send_jump_to_main_cmd;
                                    }
                                }
                                break;
                            }
                            else if ((rxByte == MAIN_LOADER_RESEND_BLOCK) || (rxByte == MAIN_LOADER_CHECKSUM_FAIL) || (rxByte == MAIN_LOADER_FLASH_FAIL) || (rxByte == MAIN_LOADER_WAITING_FOR_PACKET))
                            {
                                //Checksum and / or packet received from kestrel and / or flash write error occured and requesting resend of the frame
                                switch (rxByte)
                                {
                                    
                                    // Each reply is counted in its own counter shown on the error
                                    // labels, and a waiting-for-packet byte counts as a missed
                                    // packet; all four lead to a resend of the unchanged txBlock.
                                    case MAIN_LOADER_RESEND_BLOCK:
                                        numResendRequests++;
                                        break;
                                    case MAIN_LOADER_CHECKSUM_FAIL:
                                        numChkSumFail++;
                                        break;
                                    case MAIN_LOADER_FLASH_FAIL:
                                        numFlashFail++;
                                        break;
                                    default:
                                        numMissedPkts++;
                                        break;
                                }
                                                              
                                loadState = TE_load_state.ls_resend_block;
                                break;
                            }
                            else if (rxByte == MAIN_LOADER_FLASH_NOT_ALLOWED)
                            {
                                // This ends the download and closes the port, so the loop stops
                                // here.
                                SetDownloadComplete(DOWNLOAD_NOT_ALLOWED);
                                break;
                            }
                            else if (rxByte == MAIN_LOADER_WRONG_MODEL)
                            {
                                // Also ends the download and closes the port, so the read loop
                                // stops here.
                                SetDownloadComplete(CONNECTED_KESTREL_WRONG_MODEL);
                                break;
                            }
                            else
                            {
                                //do nothing
                            }
                            rxNumBytes--;
                        }
                        break;

                    case TE_load_state.ls_send_jump_to_main_cmd:
                        // Set before sending, so that the next ack in ls_wait_ack completes the
                        // download; the packet's 550 payload bytes are copied from inFile index 0.
                        jmpCmdSent = true;
                        fileIdx = 0;
                        sizeTxBlk = (Int32)CreatePacket(TX_JUMP_TO_MAIN_CMD, fileIdx, (UInt16)PROG_BLK_SIZE);
                        sendTxBlk   = true;
                        port.DiscardInBuffer();
                        SetDownloadTimeout(DOWNLOAD_TIMEOUT);
                        loadState   = TE_load_state.ls_wait_ack;
                        
                        break;
                    case TE_load_state.ls_complete:
                        SetDownloadComplete(DOWNLOAD_SUCCESS);
                        break;
                }

                // All writes happen here, after the switch, so a state that set sendTxBlk writes
                // txBlock[0..sizeTxBlk-1] once in this tick.
                if ( sendTxBlk)
                {
                    port.Write(txBlock, 0, sizeTxBlk);
                }

                // PerformStep adds Step, which is 1, and stops at Maximum.
                if (advancePbar)
                {
                    progressBarFlashing.PerformStep();
                }

                // If the "showErrorsOnGui" flag is activated. Show amount of file comms errors 
                if (showErrors)
                {
                    lblNumResendRequests.Text = string.Format("Number of resend requests: {0:D}", numResendRequests);
                    lblNumChkSumErrors.Text = string.Format("Number of checksum errors: {0:D}", numChkSumFail);
                    lblNumFlashFails.Text = string.Format("Number of flash fails: {0:D}", numFlashFail);
                    lblNumMissedPkts.Text = string.Format("Number of missed packets: {0:D}", numMissedPkts);
                }

                // Runs on every active tick, including the one that reloaded the timeout, so a
                // reloaded 300 becomes 299 here. 300 ticks in a row without a reload reach 0 and
                // fail the download.
                DecrementDownloadTimeout();
                if (DownloadTimedOut())
                {
                    SetDownloadComplete(DOWNLOAD_FAIL);
                }
            }
        }

        /// <summary>
        /// Needs a valid image and a port that opens. The port stays open because ls_send_flash_cmd
        /// writes to it on the first ticks, and the controls that could change the file or port
        /// stay disabled until SetDownloadComplete.
        /// </summary>
        private void btnStartDownload_Click(object sender, EventArgs e)
        {
            if (inputFileValid)
            {
                if (OpenSerialPort(9600))
                {
                    progressBarFlashing.Visible = true;
                    progressBarFlashing.Minimum = 1;
                    // One step per block: with 2 flasher and 2 main blocks the bar runs from 1 to
                    // 4, and the fourth PerformStep is held at 4.
                    progressBarFlashing.Maximum = (Int32)numRamFlasherBlks + (Int32)numMainProgBlks;
                    progressBarFlashing.Step    = 1;
                    progressBarFlashing.Value   = 1;
                    portList.Enabled            = false;
                    btnStartDownload.Enabled    = false;
                    openBinFileMenuItem.Enabled    = false;

                    //Shows file and comms error on GUI
                    if (showErrors)
                    {
                        lblNumResendRequests.Visible = true;
                        lblNumChkSumErrors.Visible = true;
                        lblNumFlashFails.Visible = true;
                        lblNumMissedPkts.Visible = true;
                    }

                    // loadState is set before startDownload, so the next tick begins in ls_init.
                    loadState                   = TE_load_state.ls_init;
                    startDownload               = true;
                }
                else
                {
                    MessageBox.Show("Error opening serial port.");
                }
            }
            else
            {
                MessageBox.Show("Please select a binary file to download.");
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        private void exitMenuItem_Click(object sender, EventArgs e)
        {
            // The port is closed before the application exits.
            CloseSerialPort();
            Application.Exit();
        }

        /// <summary>
        /// Runs every 1000 ms, and only while no download is active. The list is rebuilt only when
        /// the number of reported ports differs from the number listed; when no ports are reported
        /// it is left unchanged. After a rebuild, the port in strSelPort is selected again if
        /// present, otherwise the first entry, and the selection raises SelectedIndexChanged.
        /// </summary>
        private void portRefreshTmr_Tick(object sender, EventArgs e)
        {
            string[] ports;

            if (!startDownload)
            {
                ports = SerialPort.GetPortNames();
                if (ports.Length > 0)
                {
                    if (ports.Length != portList.Items.Count)
                    {
                        portList.Items.Clear();

                        portList.Items.AddRange( ports );
                        if (strSelPort.Length > 0)
                        {
                            if (portList.Items.Contains(strSelPort))
                            {
                                portList.SelectedItem = strSelPort;
                            }
                            else
                            {
                                portList.SelectedIndex = 0;
                            }
                        }
                        else
                        {
                            portList.SelectedIndex = 0;
                        }
                    }
                }
            }
        }

        private void portList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Both user changes and the refresh timer's selections pass through here, keeping the
            // name that OpenSerialPort will use.
            strSelPort = (String)portList.SelectedItem;
        }

        /// <summary>
        /// Builds a packet in txBlock and returns its length, dataLen + 6. It holds the preamble,
        /// cmd, the length low then high byte, dataLen bytes copied from inFile at fileIdx, and a
        /// 16-bit sum of every earlier byte, low byte first. For dataLen 550 the length is 556
        /// (0x022C, stored as 0x2C 0x02), and the checksum goes at 554 and 555.
        /// </summary>
        private UInt32 CreatePacket(Byte cmd, UInt32 fileIdx, UInt16 dataLen)
        {
            txBlock[(Int32)TE_tx_block.th_preamble]         = TX_PREAMBLE;
            txBlock[(Int32)TE_tx_block.th_cmd]              = cmd;
            UInt16 numBytes                                 = (UInt16)(dataLen + (Int32)TE_tx_block.th_data_start + 2);
            txBlock[(Int32)TE_tx_block.th_data_length]      = (Byte)(numBytes & 0xFF);
            txBlock[(Int32)TE_tx_block.th_data_length + 1]  = (Byte)(numBytes >> 8 );            
            UInt32 lidx = fileIdx;
            for (UInt32 ridx = 0; ridx < dataLen; ridx++)
            {
                txBlock[(UInt32)TE_tx_block.th_data_start + ridx] = inFile[lidx++];
            }

            UInt16 checkSum = 0;
            // The sum wraps modulo 65536 because checkSum is a UInt16, and it includes the header
            // bytes as well as the payload.
            for (UInt32 ridx = 0; ridx < numBytes -2; ridx++)
            {
                checkSum += txBlock[ridx];
            }
            txBlock[numBytes -2] = (Byte)(checkSum);
            txBlock[numBytes - 1] = (Byte)(checkSum >> 8);

            return numBytes;
        }

        /// <summary>
        /// Closes any earlier port first, then opens strSelPort at portSpeed with no parity, no
        /// handshake, DTR on and RTS off. Any exception, such as a port already in use, gives
        /// false. On success, pending input is discarded so that earlier bytes are not read as
        /// replies.
        /// </summary>
        private Boolean OpenSerialPort(int portSpeed)
        {
            Boolean success = true;

            //Close port if already open before trying to open it
            CloseSerialPort();

            // Create a new SerialPort object
            try
            {
                port = new SerialPort(strSelPort, portSpeed, Parity.None);
                port.Handshake          = Handshake.None;
                port.DtrEnable          = true;
                port.RtsEnable          = false;
                port.WriteBufferSize    = (Int32) SIZE_TX_BLOCK;
                port.ReadBufferSize     = (Int32) SIZE_TX_BLOCK;
                // The handlers read only as many bytes as BytesToRead reported, so this 500 ms
                // limit applies only if that count is not met.
                port.ReadTimeout        = 500;
                if (port != null)
                {
                    port.Open();
                }
                else
                {
                    success = false;
                }

                if (port.IsOpen == false)
                {
                    success = false;
                }
            }
            catch (Exception)
            {
                success = false;
            }
            if (success)
            {
                port.DiscardInBuffer();
            }
            return success;
        }

        /// <summary>
        /// Closes and disposes the port if one exists, ignoring errors from Close. The field still
        /// refers to the disposed object, so it must not be used again until OpenSerialPort creates
        /// a new one.
        /// </summary>
        private void CloseSerialPort()
        {
            if (port != null)
            {
                if (port.IsOpen)
                {
                    try
                    {
                        port.Close();
                    }
                    catch (Exception)
                    {
                        //do nothing
                    }                                        
                }
                port.Dispose();
            }
        }

        /// <summary>
        /// The single exit for every outcome: it closes the port, restores the controls, sets
        /// loadState to ls_unknown and clears startDownload so later ticks do nothing, then shows
        /// the message for downloadStatus. An unmatched code shows no message, and the error labels
        /// stay visible.
        /// </summary>
        private void SetDownloadComplete(int downloadStatus)
        {
            CloseSerialPort();
            portList.Enabled            = true;
            btnStartDownload.Enabled    = true;
            openBinFileMenuItem.Enabled    = true;
            loadState                   = TE_load_state.ls_unknown;
            progressBarFlashing.Visible = false;
            startDownload               = false;

            switch (downloadStatus)
            {
                case DOWNLOAD_SUCCESS:
                    MessageBox.Show("Download Successful.");
                    break;

                case DOWNLOAD_FAIL:
                    MessageBox.Show("Download Failed. Please try again.");
                    break;

                case DOWNLOAD_NOT_ALLOWED:
                    MessageBox.Show("Download not allowed.");
                    break;

                case CONNECTED_KESTREL_WRONG_MODEL:
                    MessageBox.Show("File is not for this model of Kestrel.");
                    break;

                case FAILED_TO_CONNECT:
                    MessageBox.Show("Failed to connect to Kestrel.");
                    break;

                default:
                    break;
            }
        }

        private void SetDownloadTimeout(UInt32 timeoutValue)
        {
            downloadTimeout = timeoutValue;
        }

        private void DecrementDownloadTimeout()
        {
            // Stops at 0 so the count never wraps to a large UInt32.
            if (downloadTimeout > 0)
            {
                downloadTimeout--;
            }
        }

        private Boolean DownloadTimedOut()
        {
            // True only once the count has reached 0.
            if (downloadTimeout == 0)
            {
                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Computes a CRC-32 over inFile[0..len-1], MSB-first: each byte is XORed into the top 8
        /// bits, then 8 shift steps XOR in CRC32_POLY whenever the top bit was set. The register
        /// starts at 0xFFFFFFFF and the result is inverted before openBinFileMenuItem_Click
        /// compares it with the file tail.
        /// </summary>
        private UInt32 Crc32(Int64 len)
        {
            int i;

            UInt32 crc32S = 0xFFFFFFFF;
            for (Int64 fileIdx = 0; fileIdx < len; fileIdx++)
            {
                crc32S ^= (UInt32)inFile[fileIdx] << 24;
                for (i = 8; i > 0; i--)
                {
                    crc32S = (crc32S << 1) ^ (((crc32S & 0x80000000) > 0) ? CRC32_POLY : 0);
                }
            }
            crc32S = crc32S ^ 0xFFFFFFFF;
            return crc32S;
        }

    }
}
