<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the cluster's list of file processors into AML: one FileProcessor item each. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes" />
  <xsl:template match="/response">
    <Result>
      <xsl:for-each select="arr[@name='processors']/*">
        <Item type="FileProcessor">
          <name><xsl:value-of select="." /></name>
        </Item>
      </xsl:for-each>
    </Result>
  </xsl:template>
</xsl:stylesheet>
