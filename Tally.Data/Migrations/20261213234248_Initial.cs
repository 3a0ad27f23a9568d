/*
 * Builds the ledger's complete SQLite schema and tears it down again: Up creates fourteen tables,
 * then all their indexes, and Down drops every table. Up creates the tables in an order where each
 * table named by a foreign key already exists before a table that refers to it; asset is the only
 * table that points to itself. Down runs the other way, dropping tables that hold foreign keys
 * before the tables they point to. Each table has an autoincrementing integer id as primary key
 * and a public_id GUID with its own unique index. Strings, dates, GUIDs and decimals are stored as
 * SQLite TEXT, while whole numbers and booleans are stored as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Tally.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Assets are identified by chain plus contract, which a unique index further down
            // enforces. With the Autoincrement annotation, SQLite never hands out the id of a
            // deleted row again. The maxLength values stay in the model only: SQLite does not
            // enforce a length on TEXT columns, so a longer string is stored whole and no error is
            // raised. decimals is a required integer, and the three flags are stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "asset",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    chain = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    contract = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    symbol = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    decimals = table.Column<int>(type: "INTEGER", nullable: false),
                    is_spam = table.Column<bool>(type: "INTEGER", nullable: false),
                    spam_set_manually = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_staking_share = table.Column<bool>(type: "INTEGER", nullable: false),
                    canonical_asset_id = table.Column<long>(type: "INTEGER", nullable: true),
                    price_id = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_asset", x => x.id);
                    // canonical_asset_id points back into this same table. Deleting the asset it
                    // points to sets the column to null on every asset that referred to it, so
                    // those assets stay in place.
                    table.ForeignKey(
                        name: "FK_asset_asset_canonical_asset_id",
                        column: x => x.canonical_asset_id,
                        principalTable: "asset",
                        principalColumn: "id",
                        onDelete: ReferentialAction.SetNull);
                });

            // contract_label has no foreign key. Labels match a chain and address by value alone,
            // and the unique index on that pair allows one label for each. kind and source are
            // plain integers.
            migrationBuilder.CreateTable(
                name: "contract_label",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    chain = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    address = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    protocol = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    source = table.Column<int>(type: "INTEGER", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_contract_label", x => x.id);
                });

            // Overrides refer to an operation by chain and hash rather than by id, and they have
            // no foreign key. Deleting an operation or its raw transaction therefore leaves the
            // override row in place. type and hidden are nullable, so either one can stay unset
            // while the other is set.
            migrationBuilder.CreateTable(
                name: "operation_override",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    chain = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    hash = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    type = table.Column<int>(type: "INTEGER", nullable: true),
                    hidden = table.Column<bool>(type: "INTEGER", nullable: true),
                    note = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_operation_override", x => x.id);
                });

            // raw_transaction is the parent of both operation and raw_record, and deleting a row
            // here cascades to both. chain and hash are unique together.
            migrationBuilder.CreateTable(
                name: "raw_transaction",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    chain = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    hash = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    block_number = table.Column<long>(type: "INTEGER", nullable: false),
                    time = table.Column<DateTime>(type: "TEXT", nullable: false),
                    provider = table.Column<string>(type: "TEXT", maxLength: 50, nullable: false),
                    fetched_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_raw_transaction", x => x.id);
                });

            // Unlike key, value has no maxLength and is required. An empty string is allowed, but
            // null is not.
            migrationBuilder.CreateTable(
                name: "setting",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    key = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    value = table.Column<string>(type: "TEXT", nullable: false),
                    is_secret = table.Column<bool>(type: "INTEGER", nullable: false),
                    updated_by = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    updated_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_setting", x => x.id);
                });

            // The unique index on family plus address allows the same address string to appear
            // once for each family value.
            migrationBuilder.CreateTable(
                name: "wallet",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    label = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    family = table.Column<int>(type: "INTEGER", nullable: false),
                    address = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_wallet", x => x.id);
                });

            // usd, usd_eur_rate and eur are nullable decimals. Because they are stored as TEXT,
            // the decimal digits are kept exactly, but SQLite compares and sorts these columns as
            // strings, not as numbers.
            migrationBuilder.CreateTable(
                name: "price",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    asset_id = table.Column<long>(type: "INTEGER", nullable: false),
                    timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    usd = table.Column<decimal>(type: "TEXT", nullable: true),
                    usd_eur_rate = table.Column<decimal>(type: "TEXT", nullable: true),
                    eur = table.Column<decimal>(type: "TEXT", nullable: true),
                    source = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                    fetched_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price", x => x.id);
                    // Deleting an asset deletes all of its prices.
                    table.ForeignKey(
                        name: "FK_price_asset_asset_id",
                        column: x => x.asset_id,
                        principalTable: "asset",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // chain and hash repeat the values of the linked raw transaction and have their own
            // unique index. The unique index on raw_transaction_id allows at most one operation
            // for each raw transaction. type and detected_type are separate required integers, so
            // each can hold its own value.
            migrationBuilder.CreateTable(
                name: "operation",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    raw_transaction_id = table.Column<long>(type: "INTEGER", nullable: false),
                    chain = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    hash = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    time = table.Column<DateTime>(type: "TEXT", nullable: false),
                    type = table.Column<int>(type: "INTEGER", nullable: false),
                    detected_type = table.Column<int>(type: "INTEGER", nullable: false),
                    hidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    failed = table.Column<bool>(type: "INTEGER", nullable: false),
                    protocol = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    method = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    note = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    is_overridden = table.Column<bool>(type: "INTEGER", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_operation", x => x.id);
                    // Deleting a raw transaction deletes its operation. That delete cascades in
                    // turn to the operation's flows and to any links at either end.
                    table.ForeignKey(
                        name: "FK_operation_raw_transaction_raw_transaction_id",
                        column: x => x.raw_transaction_id,
                        principalTable: "raw_transaction",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // raw_record holds JSON payloads that belong to one raw transaction. A transaction may
            // have any number of records, but because of the unique index further down, only one
            // for each fingerprint.
            migrationBuilder.CreateTable(
                name: "raw_record",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    raw_transaction_id = table.Column<long>(type: "INTEGER", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    fingerprint = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    payload = table.Column<string>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_raw_record", x => x.id);
                    // json_valid is SQLite's JSON function. Any insert or update whose payload is
                    // not well-formed JSON fails this check and raises a constraint error.
                    table.CheckConstraint("CK_raw_record_payload_json", "json_valid(\"payload\")");
                    table.ForeignKey(
                        name: "FK_raw_record_raw_transaction_raw_transaction_id",
                        column: x => x.raw_transaction_id,
                        principalTable: "raw_transaction",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // chain_balance keeps one row per wallet and asset, which the unique pair index
            // enforces. quantity is a required decimal stored as TEXT.
            migrationBuilder.CreateTable(
                name: "chain_balance",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    wallet_id = table.Column<long>(type: "INTEGER", nullable: false),
                    asset_id = table.Column<long>(type: "INTEGER", nullable: false),
                    quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    read_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_chain_balance", x => x.id);
                    // A balance row is deleted when either its asset or its wallet is deleted.
                    table.ForeignKey(
                        name: "FK_chain_balance_asset_asset_id",
                        column: x => x.asset_id,
                        principalTable: "asset",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_chain_balance_wallet_wallet_id",
                        column: x => x.wallet_id,
                        principalTable: "wallet",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // stake_position is unique per wallet, chain and address. first_epoch, closed_at,
            // closed_epoch and rewards_through_epoch are all nullable, so a row can exist before
            // any of them is known.
            migrationBuilder.CreateTable(
                name: "stake_position",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    wallet_id = table.Column<long>(type: "INTEGER", nullable: false),
                    chain = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    address = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    validator = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    discovered_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    first_epoch = table.Column<long>(type: "INTEGER", nullable: true),
                    closed_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    closed_epoch = table.Column<long>(type: "INTEGER", nullable: true),
                    rewards_through_epoch = table.Column<long>(type: "INTEGER", nullable: true),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stake_position", x => x.id);
                    // Deleting a wallet deletes its stake positions.
                    table.ForeignKey(
                        name: "FK_stake_position_wallet_wallet_id",
                        column: x => x.wallet_id,
                        principalTable: "wallet",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // wallet_chain keeps one row per wallet and chain. Every sync column is nullable, so a
            // new row starts with no sync state. last_sync_error is capped at 2000 characters in
            // the model only.
            migrationBuilder.CreateTable(
                name: "wallet_chain",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    wallet_id = table.Column<long>(type: "INTEGER", nullable: false),
                    chain = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    synced_through_block = table.Column<long>(type: "INTEGER", nullable: true),
                    last_synced_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_sync_attempt_at = table.Column<DateTime>(type: "TEXT", nullable: true),
                    last_sync_error = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    sync_cursor = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_wallet_chain", x => x.id);
                    table.ForeignKey(
                        name: "FK_wallet_chain_wallet_wallet_id",
                        column: x => x.wallet_id,
                        principalTable: "wallet",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Apart from public_id, operation_flow has no unique index. An operation may therefore
            // hold several flows for the same wallet and asset. amount is a required decimal
            // stored as TEXT.
            migrationBuilder.CreateTable(
                name: "operation_flow",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    operation_id = table.Column<long>(type: "INTEGER", nullable: false),
                    wallet_id = table.Column<long>(type: "INTEGER", nullable: false),
                    asset_id = table.Column<long>(type: "INTEGER", nullable: false),
                    amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    is_fee = table.Column<bool>(type: "INTEGER", nullable: false),
                    is_staked = table.Column<bool>(type: "INTEGER", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_operation_flow", x => x.id);
                    // Restrict here means an asset cannot be deleted while any flow still refers
                    // to it.
                    table.ForeignKey(
                        name: "FK_operation_flow_asset_asset_id",
                        column: x => x.asset_id,
                        principalTable: "asset",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting an operation deletes its flows. This is the usual way to clear the
                    // flows that would otherwise block deleting an asset or a wallet.
                    table.ForeignKey(
                        name: "FK_operation_flow_operation_operation_id",
                        column: x => x.operation_id,
                        principalTable: "operation",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a wallet that has flows, even though its balances,
                    // stake positions and chain rows would cascade. A wallet delete with flows
                    // fails as a whole, so the flows have to be removed first.
                    table.ForeignKey(
                        name: "FK_operation_flow_wallet_wallet_id",
                        column: x => x.wallet_id,
                        principalTable: "wallet",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            // operation_link joins an out operation to an in operation, and confidence is a
            // required decimal stored as TEXT. Both foreign keys cascade, so deleting either
            // operation removes the link.
            migrationBuilder.CreateTable(
                name: "operation_link",
                columns: table => new
                {
                    id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    out_operation_id = table.Column<long>(type: "INTEGER", nullable: false),
                    in_operation_id = table.Column<long>(type: "INTEGER", nullable: false),
                    method = table.Column<int>(type: "INTEGER", nullable: false),
                    status = table.Column<int>(type: "INTEGER", nullable: false),
                    confidence = table.Column<decimal>(type: "TEXT", nullable: false),
                    created_at = table.Column<DateTime>(type: "TEXT", nullable: false),
                    public_id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_operation_link", x => x.id);
                    table.ForeignKey(
                        name: "FK_operation_link_operation_in_operation_id",
                        column: x => x.in_operation_id,
                        principalTable: "operation",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_operation_link_operation_out_operation_id",
                        column: x => x.out_operation_id,
                        principalTable: "operation",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique indexes enforce each table's natural key. A plain index is added for a
            // foreign key when no composite index starts with that column; for example,
            // chain_balance has (wallet_id, asset_id), so asset_id gets its own index.
            migrationBuilder.CreateIndex(
                name: "IX_asset_canonical_asset_id",
                table: "asset",
                column: "canonical_asset_id");

            // A second asset with the same chain and contract fails to insert. SQLite compares
            // TEXT with case-sensitive BINARY collation by default, so two contract strings that
            // differ only in letter case count as different. The same holds for the hash and
            // address keys below.
            migrationBuilder.CreateIndex(
                name: "IX_asset_chain_contract",
                table: "asset",
                columns: new[] { "chain", "contract" },
                unique: true);

            // Every table gets a unique index on public_id. GUIDs are stored as TEXT, so
            // uniqueness depends on the exact stored text.
            migrationBuilder.CreateIndex(
                name: "IX_asset_public_id",
                table: "asset",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_chain_balance_asset_id",
                table: "chain_balance",
                column: "asset_id");

            migrationBuilder.CreateIndex(
                name: "IX_chain_balance_public_id",
                table: "chain_balance",
                column: "public_id",
                unique: true);

            // A second balance row for the same wallet and asset fails to insert. The balance has
            // to be updated in place.
            migrationBuilder.CreateIndex(
                name: "IX_chain_balance_wallet_id_asset_id",
                table: "chain_balance",
                columns: new[] { "wallet_id", "asset_id" },
                unique: true);

            // Only one label can exist for each chain and address.
            migrationBuilder.CreateIndex(
                name: "IX_contract_label_chain_address",
                table: "contract_label",
                columns: new[] { "chain", "address" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_contract_label_public_id",
                table: "contract_label",
                column: "public_id",
                unique: true);

            // An operation's chain plus hash must be unique, matching the same rule on
            // raw_transaction.
            migrationBuilder.CreateIndex(
                name: "IX_operation_chain_hash",
                table: "operation",
                columns: new[] { "chain", "hash" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_operation_public_id",
                table: "operation",
                column: "public_id",
                unique: true);

            // This unique index makes the link from raw transaction to operation one-to-one.
            migrationBuilder.CreateIndex(
                name: "IX_operation_raw_transaction_id",
                table: "operation",
                column: "raw_transaction_id",
                unique: true);

            // Both time indexes, here and on raw_transaction, support range filters and ordering
            // by time.
            migrationBuilder.CreateIndex(
                name: "IX_operation_time",
                table: "operation",
                column: "time");

            migrationBuilder.CreateIndex(
                name: "IX_operation_flow_asset_id",
                table: "operation_flow",
                column: "asset_id");

            migrationBuilder.CreateIndex(
                name: "IX_operation_flow_operation_id",
                table: "operation_flow",
                column: "operation_id");

            migrationBuilder.CreateIndex(
                name: "IX_operation_flow_public_id",
                table: "operation_flow",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_operation_flow_wallet_id",
                table: "operation_flow",
                column: "wallet_id");

            // in_operation_id is indexed alone because the composite unique index below starts
            // with out_operation_id.
            migrationBuilder.CreateIndex(
                name: "IX_operation_link_in_operation_id",
                table: "operation_link",
                column: "in_operation_id");

            // The pair is ordered. A link from A to B and one from B to A are different rows, and
            // both can exist, but the same direction can be stored only once.
            migrationBuilder.CreateIndex(
                name: "IX_operation_link_out_operation_id_in_operation_id",
                table: "operation_link",
                columns: new[] { "out_operation_id", "in_operation_id" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_operation_link_public_id",
                table: "operation_link",
                column: "public_id",
                unique: true);

            // Only one override can exist for each chain and hash.
            migrationBuilder.CreateIndex(
                name: "IX_operation_override_chain_hash",
                table: "operation_override",
                columns: new[] { "chain", "hash" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_operation_override_public_id",
                table: "operation_override",
                column: "public_id",
                unique: true);

            // A second price for the same asset and timestamp fails to insert. timestamp is TEXT,
            // so two values count as equal only when their stored text is identical.
            migrationBuilder.CreateIndex(
                name: "IX_price_asset_id_timestamp",
                table: "price",
                columns: new[] { "asset_id", "timestamp" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_price_public_id",
                table: "price",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_raw_record_public_id",
                table: "raw_record",
                column: "public_id",
                unique: true);

            // The same fingerprint can occur under different raw transactions, but only once
            // within one transaction.
            migrationBuilder.CreateIndex(
                name: "IX_raw_record_raw_transaction_id_fingerprint",
                table: "raw_record",
                columns: new[] { "raw_transaction_id", "fingerprint" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_raw_transaction_chain_hash",
                table: "raw_transaction",
                columns: new[] { "chain", "hash" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_raw_transaction_public_id",
                table: "raw_transaction",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_raw_transaction_time",
                table: "raw_transaction",
                column: "time");

            // Setting keys are unique and compared case-sensitively.
            migrationBuilder.CreateIndex(
                name: "IX_setting_key",
                table: "setting",
                column: "key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_setting_public_id",
                table: "setting",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_stake_position_public_id",
                table: "stake_position",
                column: "public_id",
                unique: true);

            // The composite index starts with wallet_id, so it also covers lookups by wallet
            // alone, and no separate wallet_id index is created.
            migrationBuilder.CreateIndex(
                name: "IX_stake_position_wallet_id_chain_address",
                table: "stake_position",
                columns: new[] { "wallet_id", "chain", "address" },
                unique: true);

            // The unique key is family plus address, not address alone.
            migrationBuilder.CreateIndex(
                name: "IX_wallet_family_address",
                table: "wallet",
                columns: new[] { "family", "address" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_wallet_public_id",
                table: "wallet",
                column: "public_id",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_wallet_chain_public_id",
                table: "wallet_chain",
                column: "public_id",
                unique: true);

            // The composite index starts with wallet_id, so it also serves lookups by wallet.
            migrationBuilder.CreateIndex(
                name: "IX_wallet_chain_wallet_id_chain",
                table: "wallet_chain",
                columns: new[] { "wallet_id", "chain" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops the tables that hold foreign keys before the tables they point to.
            // chain_balance, operation_flow, operation_link, price, raw_record, stake_position and
            // wallet_chain all go first. contract_label, operation_override and setting have no
            // foreign keys, so their place in this order does not matter.
            migrationBuilder.DropTable(
                name: "chain_balance");

            migrationBuilder.DropTable(
                name: "contract_label");

            migrationBuilder.DropTable(
                name: "operation_flow");

            migrationBuilder.DropTable(
                name: "operation_link");

            migrationBuilder.DropTable(
                name: "operation_override");

            migrationBuilder.DropTable(
                name: "price");

            migrationBuilder.DropTable(
                name: "raw_record");

            migrationBuilder.DropTable(
                name: "setting");

            migrationBuilder.DropTable(
                name: "stake_position");

            migrationBuilder.DropTable(
                name: "wallet_chain");

            // operation can be dropped only after operation_flow and operation_link, which both
            // reference it.
            migrationBuilder.DropTable(
                name: "operation");

            // asset goes after price, chain_balance and operation_flow. Its reference to itself
            // does not block dropping it.
            migrationBuilder.DropTable(
                name: "asset");

            // wallet goes after chain_balance, operation_flow, stake_position and wallet_chain.
            migrationBuilder.DropTable(
                name: "wallet");

            // raw_transaction goes last, after operation and raw_record, which both point to it.
            migrationBuilder.DropTable(
                name: "raw_transaction");
        }
    }
}
